namespace Plugins.CustomTitle;

public static class Resource
{
    /// <summary>The text a new local rules file starts with: a header that explains the columns.</summary>
    public const string LocalRulesFileContent =
@"# Custom title rules: one rule a line, columns separated by tabs; lines starting with # are skipped.
# Columns: process name, window title pattern, document name pattern, group name template, (unused), document name template.
# Patterns are .NET regular expressions; templates use $1, $2... of their pattern's groups.
# Without a group template the group is the title pattern's first non-empty group; without a name pattern the name is the group.
# Example: notepad	(.*) - Notepad
";
}
