namespace Dalrilor.Common.Licensing
{
    /// <summary>
    /// The Dalrilor applications a license can cover.
    /// </summary>
    public enum ApplicationType
    {
        /// <summary>
        /// The XcuitRunner command line tool.
        /// </summary>
        XcuitRunner,
    }
}
