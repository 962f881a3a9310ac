namespace X2View.GUI.Utilities
{
    public static class AssemblyInfoRetriever
    {
        /// <summary>
        /// The per-user folder named after the program's company and product, as the domain
        /// keeps it.
        /// </summary>
        public static string GetUserStoragePath()
        {
            return Domain.FileIO.FileIO.GetUserStoragePath();
        }
    }
}
