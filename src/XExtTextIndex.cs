/// <summary>
/// Plain data record: index and content strings plus skin, offset, cd.
/// </summary>
public class XExtTextIndex
{
    public string index;
    public string content;
    public int skin;
    public int offset;
    public float cd;
}
