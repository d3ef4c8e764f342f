/*
 * Turns the command-line arguments into read-only settings in a single left-to-right pass. Each
 * argument is split into a name and an optional inline value, then matched case-insensitively.
 * Value options take the inline part or the next argument, and flags refuse any inline value. An
 * unknown name, a missing value or a valued flag throws CheckupException with the user-error exit
 * code. A repeated option keeps its last value.
 */
namespace VelleTor.Checkup;

/// <summary>
/// The full CLI surface. An argument that cannot be matched is an error, not a
/// silent default.
/// </summary>
internal sealed class Options
{
    public string? Code { get; private set; }
    public string? Server { get; private set; }
    public string? User { get; private set; }
    public bool TrustServerCertificate { get; private set; }
    public bool Yes { get; private set; }
    public string? OutFile { get; private set; }
    public bool NoSend { get; private set; }
    public string? Lang { get; private set; }
    public bool Verbose { get; private set; }
    public bool Help { get; private set; }

    public static Options Parse(IReadOnlyList<string> args)
    {
        var o = new Options();
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];

            // Accept --option=value as well as --option value.
            string? inline = null;
            var eq = arg.IndexOf('=');
            // Only "--" arguments are split, at the first '=': "--out=a=b.xlsx" gives "--out" and
            // "a=b.xlsx", while "-y=1" stays whole and fails.
            if (arg.StartsWith("--", StringComparison.Ordinal) && eq > 0)
            {
                inline = arg[(eq + 1)..];
                arg = arg[..eq];
            }

            string Value()
            {
                if (inline is not null) return inline;
                // A value option given as the last argument, such as a trailing "--code", has
                // nothing to take.
                if (i + 1 >= args.Count)
                    throw new CheckupException(ExitCodes.UserError, Msg.ErrBadArgument, arg);
                // Advancing the shared loop index means the loop skips the consumed value. Even
                // one starting with "--" is taken as the value.
                return args[++i];
            }

            // A flag takes no value, so "--yes=false" is an unmatched argument rather than a
            // switched-on flag.
            bool Flag() => inline is null ? true : throw new CheckupException(ExitCodes.UserError, Msg.ErrBadArgument, args[i]);

            switch (arg.ToLowerInvariant())
            {
                case "--code": o.Code = Value(); break;
                case "--server": o.Server = Value(); break;
                case "--user": o.User = Value(); break;
                case "--out": o.OutFile = Value(); break;
                case "--lang": o.Lang = Value(); break;
                case "--trust-server-certificate": o.TrustServerCertificate = Flag(); break;
                case "--yes" or "-y": o.Yes = Flag(); break;
                case "--no-send": o.NoSend = Flag(); break;
                case "--verbose": o.Verbose = Flag(); break;
                case "--help" or "-h" or "-?": o.Help = Flag(); break;
                default: throw new CheckupException(ExitCodes.UserError, Msg.ErrBadArgument, arg);
            }
        }
        return o;
    }
}
