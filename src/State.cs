namespace News
{
    /// <summary>
    /// The NNTP protocol states an Engine passes through, from the greeting to a received article.
    /// </summary>
    public enum State
    {
        Connect,
        USERSent,
        passwordSent,
        Authenticated,
        AccessDenied,
        ArticleRequested,
        ArticleBeingReceived,
        ArticleReceived
    }
}
