using System.Globalization;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share static state (Document.Paths, Syntax.URL_Headers, the machine's folders).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace beltevik.Tests
{
    static class Setup
    {
        /// <summary>
        /// Numbers in expected texts are written with the invariant culture.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }
    }
}
