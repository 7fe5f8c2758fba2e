using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Dashboards.Tests")]
