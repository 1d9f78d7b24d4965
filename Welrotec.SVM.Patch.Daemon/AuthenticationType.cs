/*
 * Selects basic or certificate authentication, as exposed by WS1AuthType.
 */
namespace Welrotec.SVM.Patch.Daemon
{
	enum AuthenticationType
	{
		Basic,
		Certificate
	}
}
