// Stand-in for the xPilot client: it does nothing; the installer only reads its product version.
static class Program
{
    static void Main() { }
}
