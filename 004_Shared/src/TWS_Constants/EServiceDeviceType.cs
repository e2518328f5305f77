// EServiceDeviceType, the type of a monitored device (CGenericDevice.m_DeviceType), is the device type of the database's
// devices (CDevice.Type): the SIP monitor compares a user's CDevice.Type with EServiceDeviceType.DT_SOFTIP. One enum, two names.
global using EServiceDeviceType = TWS_Constants.EDeviceType;
