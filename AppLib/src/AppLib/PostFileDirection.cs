namespace AppLib
{
    /// <summary>
    /// Post.Direction: the sync stores received posts as 1.
    /// </summary>
    public enum PostFileDirection
    {
        In = 1
    }
}
