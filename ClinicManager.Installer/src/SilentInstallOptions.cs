/*
 * Turns the installer's command-line arguments into settings for the silent path. Parse first
 * passes them through RepairSwallowedArguments, which splits arguments that arrived with several
 * switches and values fused into one string. It then scans them in order: switches set flags, and
 * --target and --parent-pid consume the following argument as their value. Unknown arguments are
 * ignored, and a repeated option keeps its last value.
 */
using System;
using System.Linq;

namespace ClinicManager.Installer;

public class SilentInstallOptions
{
    public bool IsSilent { get; set; }
    public string? TargetPath { get; set; }
    public int? ParentPid { get; set; }
    public bool LaunchAfter { get; set; }

    // آرگومان‌هایی که چند سوئیچ و مقدار را با نقل‌قول جفت‌نشده در خود
    // بلعیده‌اند (مثل `"--silent --target C:\x"`) پیش از پارس به
    // آرگومان‌های جدا تقسیم می‌شوند.
    internal static string[] RepairSwallowedArguments(string[] args)
    {
        var repaired = new System.Collections.Generic.List<string>(args.Length);
        foreach (var raw in args)
        {
            // A null entry becomes empty, and surrounding whitespace and quotes are stripped
            // first; for example `"--silent --target C:\x"` becomes `--silent --target C:\x`.
            var arg = (raw ?? string.Empty).Trim().Trim('"');

            // اگر باز هم داخلش نقل‌قول جفت‌نشده دیدیم: تکه‌ی قبل باید سوئیچ تنهای
            // همانی باشد، تکه‌ی بعد بالاجبار پارامتر/مقدار جداکرده می‌شود.
            var openQuote = arg.IndexOf('"');
            // A switch-like argument with spaces and no inner quote is split on every space, so
            // the example above gives `--silent`, `--target` and `C:\x`, and a path containing a
            // space is split too.
            if (openQuote < 0 && (arg.StartsWith('-') || arg.StartsWith('/')) && arg.Contains(' '))
            {
                repaired.AddRange(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                continue;
            }
            if (openQuote < 0)
            {
                repaired.Add(arg);
                continue;
            }

            // With an inner quote, the text before it is kept as one switch and the rest is split
            // on spaces. For example `--target "C:\a b` gives `--target`, `C:\a` and `b`.
            var swallowedSwitch = arg[..openQuote].Trim();
            if (swallowedSwitch.Length > 0) repaired.Add(swallowedSwitch);

            var swallowed = arg[(openQuote + 1)..]
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in swallowed)
            {
                var value = item.Trim('"');
                if (value.Length > 0) repaired.Add(value);
            }
        }
        return repaired.ToArray();
    }

    public static SilentInstallOptions Parse(string[] args)
    {
        var opts = new SilentInstallOptions();
        // With no arguments every option keeps its default, so the app starts its windowed wizard.
        if (args is null || args.Length == 0) return opts;

        args = RepairSwallowedArguments(args);

        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i].Trim();
            if (a.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/verysilent", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("--update", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("-s", StringComparison.OrdinalIgnoreCase))
            {
                opts.IsSilent = true;
            }
            else if (a.Equals("--launch-after", StringComparison.OrdinalIgnoreCase) ||
                     a.Equals("/launch-after", StringComparison.OrdinalIgnoreCase) ||
                     a.Equals("-l", StringComparison.OrdinalIgnoreCase))
            {
                opts.LaunchAfter = true;
            }
            else if (a.Equals("--target", StringComparison.OrdinalIgnoreCase) ||
                     a.Equals("-t", StringComparison.OrdinalIgnoreCase))
            {
                // The next argument is taken as the value even if it looks like a switch; a
                // trailing --target with nothing after it leaves TargetPath null.
                if (i + 1 < args.Length)
                {
                    opts.TargetPath = args[++i].Trim('\"');
                }
            }
            else if (a.Equals("--parent-pid", StringComparison.OrdinalIgnoreCase) ||
                     a.Equals("-p", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Length)
                {
                    // The value is consumed even when it is not an integer, in which case
                    // ParentPid stays null and no waiting happens.
                    if (int.TryParse(args[++i], out int pid))
                    {
                        opts.ParentPid = pid;
                    }
                }
            }
        }
        return opts;
    }
}
