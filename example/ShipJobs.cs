// Ship jobs driven by the example host.
static class ShipJobs
{
    public static void Run() { }
}
