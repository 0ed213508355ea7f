using Xunit;

public class XmlTextTests
{
	[Fact]
	public void NodeValueReadsBetweenTheTagsThatStartNodeAndEndNodeWrite()
	{
		string line = VerySimpleXml.StartNode("name", 2) + "Sniper" + VerySimpleXml.EndNode("name");

		Assert.Equal("\t\t<name>Sniper</name>", line);
		Assert.Equal("Sniper", VerySimpleXml.NodeValue(line, "name"));
		Assert.Equal("\t", VerySimpleXml.Indent(0));
	}
}
