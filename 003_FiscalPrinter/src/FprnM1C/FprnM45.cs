using System.Runtime.InteropServices;
namespace FprnM1C
{
	/// <summary>
	/// Coclass interface of the ATOL 8 driver object (CLSID E4795281-3564-11D4-8E97-0080C87C930A,
	/// default interface IFprnM45). `new FprnM45()` creates the class named in CoClass: with the
	/// registered driver's interop that is the COM object; here it is the stand-in compiled in
	/// from stubs/FprnM1C.
	/// </summary>
	[ComImport]
	[Guid("E4795280-3564-11D4-8E97-0080C87C930A")]
	[CoClass(typeof(FprnM45StandIn))]
	public interface FprnM45 : IFprnM45
	{
	}
}
