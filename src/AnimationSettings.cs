namespace PNGToMultiDPITIFF
{
    /// <summary>
    /// Whether a chrome fades between its states: Default follows Windows' own setting.
    /// </summary>
    public enum AnimationSettings
    {
        Default,
        Enabled,
        Disabled
    }
}
