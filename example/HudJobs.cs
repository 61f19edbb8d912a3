// Hud jobs driven by the example host.
static class HudJobs
{
    public static void Run() { }
}
