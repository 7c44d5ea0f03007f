/*
 * Declares an empty class with no members or behavior.
 */
namespace Licensing.Common.Subscriptions
{
	public class SubscriptionManager
	{
	}
}
