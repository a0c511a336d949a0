/*
 * Endpoint variant that inherits all properties and parsing from its base unchanged.
 */
namespace bravelia.ASAP2.XCP
{
	public sealed class A2LXCP_IN_EP_ONLY_DAQ(int startLine) : A2LXCP_ENDPOINT(startLine)
	{
    }
}
