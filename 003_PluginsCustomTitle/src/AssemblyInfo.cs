using System.Runtime.CompilerServices;

// The tests check internal helpers (IsMatchingPath, GetTrimmedPart) directly.
[assembly: InternalsVisibleTo("Plugins.Tests")]
