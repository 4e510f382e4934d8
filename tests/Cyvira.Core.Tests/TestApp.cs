using Cyvira.Core.Services;

namespace Cyvira.Core.Tests
{
    // AppManagerCore allows a single instance per process: every test class shares this one.
    public sealed class TestApp : AppManagerCore
    {
        public static readonly TestApp Instance = new TestApp();

        private TestApp()
        {
        }
    }
}
