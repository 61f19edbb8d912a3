// Map jobs driven by the example host.
static class MapJobs
{
    public static void Run() { }
}
