namespace AppLib
{
    /// <summary>
    /// Post.State of an attachment. 0 to 99 are download percentages, so the states are negative;
    /// a text post starts at -2 (nothing to fetch) and an attachment at -6 (still on the server).
    /// </summary>
    public enum PostFileState
    {
        OnDevice_Downloading_Error = -1,
        OnDevice_Downloading_Completed = -2,
        OnDevice_Downloading_Pending = -3,
        OnDevice_Downloading_InProcess = -4,
        OnDevice_Downloading_Cancelled = -5
    }
}
