/*
 * Builds and reads minimal XML text line by line with plain string operations. It makes opening
 * and closing tags, optionally prefixed with tab indentation, and extracts the text between one
 * pair of tags on a single line. It does no escaping and no real parsing.
 */
#define ENABLE_LOG

public class VerySimpleXml
{
	public VerySimpleXml()
	{
	}

    /// <summary>
    /// Returns num tabs, but never fewer than one. For example, num 3 gives three tabs, and 0 or a
    /// negative value gives one.
    /// </summary>
    public static string Indent(int num)
    {
        string indent = "\t";
        
        for (int i = 0; i < num - 1; ++i)
        {
            indent += "\t";
        }
        
        return indent;
    }
    
    
    public static string StartNode(string nodeName)
    {
        
        return "<" + nodeName + ">";
    }
    public static string StartNode(string nodeName, int indent)
    {
        return Indent(indent)+ StartNode(nodeName);
    }

    public static string EndNode(string nodeName)
    {
        return "</" + nodeName + ">";
    }
    public static string EndNode(string nodeName, int indent)
    {
        return Indent(indent)+ EndNode(nodeName);
    }




    /// <summary>
    /// Returns the text between the first start tag and the first end tag in the line. For example,
    /// "\t&lt;name&gt;abc&lt;/name&gt;" with "name" gives start 1+6=7, end 10 and the result "abc".
    /// Both tags must be present, with the end tag after the start tag.
    /// </summary>
    public static string NodeValue(string line, string nodeName)
    {
        int start = 0;
        int end = 0;

        string startNode = StartNode(nodeName);
        string endNode = EndNode(nodeName);

        start = line.IndexOf(startNode) + startNode.Length;
        end = line.IndexOf(endNode);

        return line.Substring(start, end - start);
    }
}
