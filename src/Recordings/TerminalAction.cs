namespace Multipla.Recordings;

/// <summary>What a <c>nagrania</c> command typed in the terminal asks for.</summary>
enum TerminalAction { List, Play, Stop, WebPage }
