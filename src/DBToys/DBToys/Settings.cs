namespace DBToys
{
    public static class Settings
    {
        public static string ConnectionString;
    }
}
