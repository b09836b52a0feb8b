internal class PrivateAssemblyInfo
{
    public const string Configuration = "DEBUG";

    public const string Description = "CAZE Authorization Provider for Microsoft Enterprise Library Setup Services [DEBUG]";
    private PrivateAssemblyInfo()
    {
    }
}
