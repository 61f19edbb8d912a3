// Portal jobs driven by the example host.
static class PortalJobs
{
    public static void Run() { }
}
