/*
 * A named tool whose TryMatch tests a prompt and outputs a BuiltinMatch; Invoke takes a match and
 * returns a string.
 */
namespace Brabevex.Engine.Reason.Builtins;

public interface IHostBuiltinTool
{
    string Name { get; }

    bool TryMatch(string prompt, out BuiltinMatch match);

    string Invoke(BuiltinMatch match);
}
