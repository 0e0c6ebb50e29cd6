namespace AppLib
{
    /// <summary>
    /// Post.Type: the sync stores text posts as 1, image posts as 2 and media posts as 3.
    /// </summary>
    public enum PostType
    {
        Text = 1,
        Image = 2,
        Audio = 3
    }
}
