namespace DrabeDex
{
    /// <summary>The shared building parts (windows, icons, buildings) that several modules use.</summary>
    public static class DrabeDex
    {
        public const string Guid = "fentetor.valheim.drabedex";
    }
}
