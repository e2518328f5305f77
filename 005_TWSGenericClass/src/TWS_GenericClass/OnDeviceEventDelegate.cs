namespace Telvirex.TWS.GenericClass
{
    /// <summary>Called with a device's calls each time they change (CGenericDevice.OnDeviceEvent), for a helper that waits for
    /// a step of a call (callback, single-step transfer).</summary>
    public delegate void OnDeviceEventDelegate(CGenericCCo[] ccos);
}
