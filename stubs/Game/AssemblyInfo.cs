// Stand-in for the game (Assembly-CSharp): the plugins were built against the game with its private
// members opened, so the members they both call directly and find with BindingFlags.NonPublic are
// internal here and visible to them.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("COTLMultiplayerExpansion")]
[assembly: InternalsVisibleTo("COTLMPKnucklebonesCoop")]
[assembly: InternalsVisibleTo("COTLMP.Tests")]
