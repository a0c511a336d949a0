/*
 * An endpoint type with no members of its own; A2LXCP_ENDPOINT supplies all behavior.
 */
namespace bravelia.ASAP2.XCP
{
	public sealed class A2LXCP_OUT_EP_CMD_STIM(int startLine) : A2LXCP_ENDPOINT(startLine)
	{
	}
}
