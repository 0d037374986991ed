/*
 * Declares a managed view of a COM fiscal-printer driver object so that .NET code can drive the
 * device through its properties and methods. Every method here takes no arguments and returns an
 * int. A call's inputs therefore go onto the object's properties first, and its other results are
 * read from properties afterwards; for example, RegisterNumber is settable while GetRegister takes
 * nothing. Each member carries a DispId for calls made through IDispatch and is marked
 * InternalCall, which leaves its body to the runtime's COM wrapper. The interface extends
 * IFprnMYZ.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace FprnM1C
{
	/// <summary>
	/// The GUID is the interface identity the runtime requests from the COM object when this
	/// interface is cast to. ComImport means no managed class implements it, and TypeIdentifier
	/// makes this local declaration equivalent to any other declaration with the same GUID.
	/// Changing the GUID breaks both the cast and that equivalence.
	/// </summary>
	[Guid("E4795280-3564-11D4-8E97-0080C87C930A")]
	[ComImport]
	[TypeIdentifier]
	public interface IFprnM45 : IFprnMYZ
	{
		/// <summary>
		/// Both accessors share DispId 186, because an IDispatch property get and put use one
		/// member id and differ only in invoke flags. Early-bound calls on this interface use
		/// vtable slots taken from declaration order, so inserting, removing or reordering members
		/// here would send calls to the wrong driver entry.
		/// </summary>
		[DispId(186)]
		int ACKTimeout { [MethodImpl(MethodImplOptions.InternalCall)][DispId(186)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(186)] [param: In] set; }

		/// <summary>
		/// Only a getter is declared, so managed code can read this value but has no way to assign
		/// it through this interface.
		/// </summary>
		[DispId(109)]
		int AdvancedMode { [MethodImpl(MethodImplOptions.InternalCall)][DispId(109)] get; }

		[DispId(250)]
		int Alignment { [MethodImpl(MethodImplOptions.InternalCall)][DispId(250)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(250)] [param: In] set; }

		[DispId(33)]
		int BadParam { [MethodImpl(MethodImplOptions.InternalCall)][DispId(33)] get; }

		/// <summary>
		/// The getter's result arrives as a BSTR, the COM length-prefixed string, which the
		/// marshaler copies into a managed string.
		/// </summary>
		[DispId(34)]
		string BadParamDescription { [MethodImpl(MethodImplOptions.InternalCall)][DispId(34)][return: MarshalAs(UnmanagedType.BStr)] get; }

		/// <summary>
		/// Like every method here, this is parameterless. The int it returns is whatever the driver
		/// produces, and nothing in this declaration ties it to ResultCode.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(312)]
		int BeginItem();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(315)]
		int BeginComplexAttribute();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(89)]
		int CancelCheck();

		/// <summary>
		/// The setter's [param: In] makes the string an input only: it is sent to the driver as a
		/// BSTR, and nothing is copied back into the managed value after the call.
		/// </summary>
		[DispId(36)]
		string Caption { [MethodImpl(MethodImplOptions.InternalCall)][DispId(36)][return: MarshalAs(UnmanagedType.BStr)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)][DispId(36)][param: MarshalAs(UnmanagedType.BStr)] set; }

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(78)]
		int CashIncome();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(79)]
		int CashOutcome();

		/// <summary>
		/// A bool on a COM interface marshals by default as VARIANT_BOOL, so the driver's 16-bit
		/// flag becomes a managed bool here. Changing the type to int would read a different width.
		/// </summary>
		[DispId(174)]
		bool CheckPaperPresent { [MethodImpl(MethodImplOptions.InternalCall)][DispId(174)] get; }

		[DispId(59)]
		int CheckState { [MethodImpl(MethodImplOptions.InternalCall)][DispId(59)] get; }

		[DispId(201)]
		int CheckType { [MethodImpl(MethodImplOptions.InternalCall)][DispId(201)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(201)] [param: In] set; }

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(81)]
		int CloseCheck();

		[DispId(175)]
		bool ControlPaperPresent { [MethodImpl(MethodImplOptions.InternalCall)][DispId(175)] get; }

		[DispId(176)]
		bool CoverOpened { [MethodImpl(MethodImplOptions.InternalCall)][DispId(176)] get; }

		/// <summary>
		/// CurrentDeviceNumber and CurrentDeviceIndex are separate properties with distinct DispIds
		/// 7 and 6. Setting one goes through its own put entry and does not go through the other's
		/// accessor.
		/// </summary>
		[DispId(7)]
		int CurrentDeviceNumber { [MethodImpl(MethodImplOptions.InternalCall)][DispId(7)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(7)] [param: In] set; }

		[DispId(6)]
		int CurrentDeviceIndex { [MethodImpl(MethodImplOptions.InternalCall)][DispId(6)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(6)] [param: In] set; }

		[DispId(48)]
		int Department { [MethodImpl(MethodImplOptions.InternalCall)][DispId(48)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(48)] [param: In] set; }

		[DispId(62)]
		bool DeviceEnabled { [MethodImpl(MethodImplOptions.InternalCall)][DispId(62)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(62)] [param: In] set; }

		[DispId(293)]
		int DiscountType { [MethodImpl(MethodImplOptions.InternalCall)][DispId(293)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(293)] [param: In] set; }

		/// <summary>
		/// Doubles cross the COM boundary as 8-byte floating values with no conversion. Amount
		/// properties such as DiscountValue, Price, Quantity, Summ and TaxSumm keep their full
		/// precision in both directions.
		/// </summary>
		[DispId(294)]
		double DiscountValue { [MethodImpl(MethodImplOptions.InternalCall)][DispId(294)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(294)] [param: In] set; }

		[DispId(297)]
		int DocNumber { [MethodImpl(MethodImplOptions.InternalCall)][DispId(297)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(297)] [param: In] set; }

		[DispId(162)]
		bool DrawerOpened { [MethodImpl(MethodImplOptions.InternalCall)][DispId(162)] get; }

		/// <summary>
		/// WriteAttribute and ReadAttribute take no arguments, so through this interface the
		/// attribute they act on can only be described by setting AttrName, AttrValue and
		/// AttrNumber on the same object. These members sit in the DispId range 2572 to 2576.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(2572)]
		int WriteAttribute();

		[DispId(2573)]
		string AttrName { [MethodImpl(MethodImplOptions.InternalCall)][DispId(2573)][return: MarshalAs(UnmanagedType.BStr)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)][DispId(2573)][param: MarshalAs(UnmanagedType.BStr)] set; }

		[DispId(2574)]
		string AttrValue { [MethodImpl(MethodImplOptions.InternalCall)][DispId(2574)][return: MarshalAs(UnmanagedType.BStr)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)][DispId(2574)][param: MarshalAs(UnmanagedType.BStr)] set; }

		[DispId(2575)]
		int AttrNumber { [MethodImpl(MethodImplOptions.InternalCall)][DispId(2575)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(2575)] [param: In] set; }

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(2576)]
		int ReadAttribute();

		/// <summary>
		/// The DispId 2580 lies outside the low range used by most members. The numeric id, not the
		/// property name or position, is what a late-bound caller resolves.
		/// </summary>
		[DispId(2580)]
		int CheckMode { [MethodImpl(MethodImplOptions.InternalCall)][DispId(2580)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(2580)] [param: In] set; }

		/// <summary>
		/// FiscalSign is read-only and returned as a BSTR, so a caller can read it but cannot set
		/// it through this interface.
		/// </summary>
		[DispId(2585)]
		string FiscalSign { [MethodImpl(MethodImplOptions.InternalCall)][DispId(2585)][return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(148)]
		bool EnableCheckSumm { [MethodImpl(MethodImplOptions.InternalCall)][DispId(148)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(148)] [param: In] set; }

		[DispId(187)]
		int ENQTimeout { [MethodImpl(MethodImplOptions.InternalCall)][DispId(187)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(187)] [param: In] set; }

		[DispId(54)]
		bool Fiscal { [MethodImpl(MethodImplOptions.InternalCall)][DispId(54)] get; }

		/// <summary>
		/// FullCut and PartialCut are separate parameterless calls with DispIds 138 and 139.
		/// Choosing between them is done by calling one or the other, not by a property.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(138)]
		int FullCut();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(313)]
		int EndItem();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(320)]
		int EndComplexAttribute();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(123)]
		int GetDeviceMetrics();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(231)]
		int GetRegister();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(76)]
		int GetStatus();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(90)]
		int GetSumm();

		/// <summary>
		/// InboundStream has only a getter, while OutboundStream can also be assigned. The
		/// parameterless RunCommand shares the object with them, and StreamFormat is a separate
		/// read-write int on the same object.
		/// </summary>
		[DispId(170)]
		string InboundStream { [MethodImpl(MethodImplOptions.InternalCall)][DispId(170)][return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(317)]
		int ItemType { [MethodImpl(MethodImplOptions.InternalCall)][DispId(317)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(317)] [param: In] set; }

		[DispId(52)]
		int LogicalNumber { [MethodImpl(MethodImplOptions.InternalCall)][DispId(52)] get; }

		[DispId(5)]
		string MachineName { [MethodImpl(MethodImplOptions.InternalCall)][DispId(5)][return: MarshalAs(UnmanagedType.BStr)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)][DispId(5)][param: MarshalAs(UnmanagedType.BStr)] set; }

		/// <summary>
		/// Mode is read-write. SetMode takes no argument, so through this interface any mode it
		/// applies can only come from properties already set on the object.
		/// </summary>
		[DispId(35)]
		int Mode { [MethodImpl(MethodImplOptions.InternalCall)][DispId(35)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(35)] [param: In] set; }

		[DispId(45)]
		string Name { [MethodImpl(MethodImplOptions.InternalCall)][DispId(45)][return: MarshalAs(UnmanagedType.BStr)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)][DispId(45)][param: MarshalAs(UnmanagedType.BStr)] set; }

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(278)]
		int NewDocument();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(202)]
		int OpenCheck();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(160)]
		int OpenDrawer();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(204)]
		int OpenSession();

		/// <summary>
		/// Operator exposes only a getter, unlike Password, which can be both read and written.
		/// </summary>
		[DispId(51)]
		int Operator { [MethodImpl(MethodImplOptions.InternalCall)][DispId(51)] get; }

		[DispId(169)]
		string OutboundStream { [MethodImpl(MethodImplOptions.InternalCall)][DispId(169)][return: MarshalAs(UnmanagedType.BStr)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)][DispId(169)][param: MarshalAs(UnmanagedType.BStr)] set; }

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(139)]
		int PartialCut();

		/// <summary>
		/// The password string crosses the boundary as a BSTR in both directions; the setter marks
		/// it input-only.
		/// </summary>
		[DispId(43)]
		string Password { [MethodImpl(MethodImplOptions.InternalCall)][DispId(43)][return: MarshalAs(UnmanagedType.BStr)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)][DispId(43)][param: MarshalAs(UnmanagedType.BStr)] set; }

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(207)]
		int Payment();

		[DispId(60)]
		int PointPosition { [MethodImpl(MethodImplOptions.InternalCall)][DispId(60)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(60)] [param: In] set; }

		[DispId(32)]
		int PortNumber { [MethodImpl(MethodImplOptions.InternalCall)][DispId(32)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(32)] [param: In] set; }

		[DispId(46)]
		double Price { [MethodImpl(MethodImplOptions.InternalCall)][DispId(46)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(46)] [param: In] set; }

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(102)]
		int PrintHeader();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(70)]
		int PrintString();

		/// <summary>
		/// PaymentMode, TaxMode and TaxSumm are ordinary read-write properties. Nothing declared
		/// here forces them to be set in any particular order before a method call.
		/// </summary>
		[DispId(316)]
		int PaymentMode { [MethodImpl(MethodImplOptions.InternalCall)][DispId(316)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(316)] [param: In] set; }

		[DispId(47)]
		double Quantity { [MethodImpl(MethodImplOptions.InternalCall)][DispId(47)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(47)] [param: In] set; }

		[DispId(230)]
		int RegisterNumber { [MethodImpl(MethodImplOptions.InternalCall)][DispId(230)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(230)] [param: In] set; }

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(80)]
		int Registration();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(92)]
		int Report();

		[DispId(63)]
		int ReportType { [MethodImpl(MethodImplOptions.InternalCall)][DispId(63)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(63)] [param: In] set; }

		/// <summary>
		/// ResultCode and ResultDescription hold DispIds 1 and 2 and are read-only. Apart from each
		/// method's int return, they are the status properties this interface exposes.
		/// </summary>
		[DispId(1)]
		int ResultCode { [MethodImpl(MethodImplOptions.InternalCall)][DispId(1)] get; }

		[DispId(2)]
		string ResultDescription { [MethodImpl(MethodImplOptions.InternalCall)][DispId(2)][return: MarshalAs(UnmanagedType.BStr)] get; }

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(171)]
		int RunCommand();

		/// <summary>
		/// SerialNumber is declared with both a getter and a setter, unlike LogicalNumber and
		/// Fiscal, which are read-only.
		/// </summary>
		[DispId(53)]
		string SerialNumber { [MethodImpl(MethodImplOptions.InternalCall)][DispId(53)][return: MarshalAs(UnmanagedType.BStr)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)][DispId(53)][param: MarshalAs(UnmanagedType.BStr)] set; }

		[DispId(161)]
		bool SessionOpened { [MethodImpl(MethodImplOptions.InternalCall)][DispId(161)] get; }

		/// <summary>
		/// Both SetMode and ShowProperties are parameterless methods that return an int and take
		/// all their context from the object's state.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(71)]
		int SetMode();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(20)]
		int ShowProperties();

		[DispId(188)]
		int StreamFormat { [MethodImpl(MethodImplOptions.InternalCall)][DispId(188)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(188)] [param: In] set; }

		/// <summary>
		/// Summ is a read-write double. GetSumm takes no arguments, and this interface declares no
		/// other member that returns a sum.
		/// </summary>
		[DispId(44)]
		double Summ { [MethodImpl(MethodImplOptions.InternalCall)][DispId(44)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(44)] [param: In] set; }

		[DispId(299)]
		int TaxTypeNumber { [MethodImpl(MethodImplOptions.InternalCall)][DispId(299)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(299)] [param: In] set; }

		[DispId(254)]
		int TextWrap { [MethodImpl(MethodImplOptions.InternalCall)][DispId(254)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(254)] [param: In] set; }

		/// <summary>
		/// TypeClose and TextWrap are plain read-write ints. Their allowed ranges are set by the
		/// driver, not checked here.
		/// </summary>
		[DispId(50)]
		int TypeClose { [MethodImpl(MethodImplOptions.InternalCall)][DispId(50)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(50)] [param: In] set; }

		[DispId(318)]
		int TaxMode { [MethodImpl(MethodImplOptions.InternalCall)][DispId(318)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(318)] [param: In] set; }

		[DispId(319)]
		double TaxSumm { [MethodImpl(MethodImplOptions.InternalCall)][DispId(319)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(319)] [param: In] set; }

		[DispId(119)]
		string UDescription { [MethodImpl(MethodImplOptions.InternalCall)][DispId(119)][return: MarshalAs(UnmanagedType.BStr)] get; }

		/// <summary>
		/// UModel and UDescription are get-only, so their values can only come from the driver
		/// object.
		/// </summary>
		[DispId(118)]
		int UModel { [MethodImpl(MethodImplOptions.InternalCall)][DispId(118)] get; }
	}
}
