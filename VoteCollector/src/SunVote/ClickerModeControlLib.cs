using System.Runtime.InteropServices;
using System.Security;
#pragma warning disable 1591

namespace SunVote
{
	#region BaseConnectionEventHandler
	//BaseConnectionEventHandler
	[TypeIdentifier("86c88bbe-85ae-4f48-bf2e-9e1ff519eb0e", "SunVote.IBaseConnectionEvents_BaseOnLineEventHandler")]
	public delegate void IBaseConnectionEvents_BaseOnLineEventHandler([In] int BaseID, [In] int BaseState);
	#endregion


	#region BaseManageEventHandler
	//BaseModelInfoEventHandler
	[TypeIdentifier("86c88bbe-85ae-4f48-bf2e-9e1ff519eb0e", "SunVote.IBaseManageEvents_BaseModelInfoEventHandler")]
	public delegate void IBaseManageEvents_BaseModelInfoEventHandler([In] int BaseID, [In] int HModel, [In] int HVer, [In] int SVer, [In] [MarshalAs(UnmanagedType.BStr)] string HSerial);
	//BaseConfigEventHandler
	[TypeIdentifier("86c88bbe-85ae-4f48-bf2e-9e1ff519eb0e", "SunVote.IBaseManageEvents_BaseConfigEventHandler")]
	public delegate void IBaseManageEvents_BaseConfigEventHandler([In] int BaseID, [In] int BaseChannel, [In] int KeyIDMin, [In] int KeyIDMax, [In] int RFPower);
	//BasicFeatureEventHandler
	[TypeIdentifier("86c88bbe-85ae-4f48-bf2e-9e1ff519eb0e", "SunVote.IBaseManageEvents_BasicFeatureEventHandler")]
	public delegate void IBaseManageEvents_BasicFeatureEventHandler([In] int BaseID, [In] int KeyReportMode, [In] int KeyOffTime, [In] int BackLightMode, [In] int BuzzerMode, [In] int CommitMode);
	#endregion
} // end of namespace SunVote
