using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("DBResults")]
[assembly: InternalsVisibleTo("DBResults.Tests")]
