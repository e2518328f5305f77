using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.Server.SIP
{
	/// <summary>
	/// Método para invocar cuando se produce un evento de Conexión
	/// </summary>
	public delegate void OnConnectionEventDelegate(CGenericConnection gc);
}
