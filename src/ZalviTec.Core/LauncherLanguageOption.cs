/*
 * A language choice pairing a code with its display name.
 */
namespace ZalviTec.Core;

public sealed record LauncherLanguageOption(string Code, string Name);
