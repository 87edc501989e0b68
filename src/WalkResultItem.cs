namespace NORROMEX
{
    /// <summary>
    /// One successful walk result, as listed for "Configure Alert..." and shown in AlertConfigWindow
    /// </summary>
    public class WalkResultItem
    {
        public string DisplayName { get; set; } = "";
        public string Value { get; set; } = "";
        public string Oid { get; set; } = "";
        public string Syntax { get; set; } = "";
        public string Category { get; set; } = "general";
        public MibParser.MibEntry? MibEntry { get; set; }
    }
}
