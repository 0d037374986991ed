namespace FprnM1C
{
	/// <summary>
	/// Base interface of the driver's IFprnM45. FPrinter uses none of its own members (IFprnM45
	/// declares every one it calls), and its interface id is not named in the code, so it is
	/// declared here as a plain interface.
	/// </summary>
	public interface IFprnMYZ
	{
	}
}
