/*
 * Lists four server states, numbered 0 to 3 in declaration order.
 */
namespace Continua.Web
{
	public enum ServerStatus
	{
		Available,
		ConfigurationPending,
		Unavailable,
		Errored
	}
}
