using System.Runtime.CompilerServices;

// The tests reach Program's parts (Settings, the form's steps) that are internal.
[assembly: InternalsVisibleTo("Bralador.Tests")]
