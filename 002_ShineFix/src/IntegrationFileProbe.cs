/*
 * Decides whether optional integrations apply. Present reports whether any probe path under
 * gameData names a non-empty file. RequirementsMet checks a comma-separated list of names, each
 * possibly prefixed with "!", against a caller-supplied presence test.
 */
using System;
using System.IO;

namespace ShineFix
{
    internal static class IntegrationFileProbe
    {
        internal static bool Present(string gameData, string[] probes)
        {
            if (probes == null)
            {
                return false;
            }
            foreach (string relative in probes)
            {
                // Blank, rooted and ".."-containing probes are skipped, so "../x.dll" or
                // "C:/x.dll" never looks outside gameData.
                if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)
                    || Array.IndexOf(relative.Split('/', '\\'), "..") >= 0)
                {
                    continue;
                }
                string dir = Path.Combine(gameData, Path.GetDirectoryName(relative));
                if (Directory.Exists(dir))
                {
                    foreach (string file in Directory.EnumerateFiles(dir, Path.GetFileName(relative)))
                    {
                        if (new FileInfo(file).Length > 0L) { return true; }
                    }
                }
            }
            return false;
        }

        internal static bool RequirementsMet(string needs, Func<string, bool> present)
        {
            if (string.IsNullOrEmpty(needs))
            {
                return true;
            }
            foreach (string raw in needs.Split(','))
            {
                string requirement = raw.Trim();
                bool negated = requirement.StartsWith("!", StringComparison.Ordinal);
                if (negated)
                {
                    requirement = requirement.Substring(1).Trim();
                }
                // Every entry must hold: "A, !B" passes only when A is present and B is absent. An
                // empty entry, such as in "A,,B" or a lone "!", fails the whole list.
                if (requirement.Length == 0 || present(requirement) == negated)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
