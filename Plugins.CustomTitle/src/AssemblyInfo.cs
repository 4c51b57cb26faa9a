using System.Runtime.CompilerServices;

// The tests check the internal IsMatchingPath directly.
[assembly: InternalsVisibleTo("Plugins.Tests")]
