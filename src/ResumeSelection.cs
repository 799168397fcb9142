/*
 * Holds the character and the world or server that Continue resumes, and converts it to and from
 * one line of seven '|'-separated fields. Encode writes profile file, player id, kind, target,
 * world uid, port and owner in that order, escaping each field; Decode undoes the escapes and
 * returns null on a wrong field count or an unparsable value. The Matches methods and
 * TryGetSteamId compare the decoded fields with current saves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RememberPassword
{
    /// <summary>
    /// Stored by member name, so renaming a member makes saved lines decode to null.
    /// </summary>
    internal enum ResumeKind
    {
        World,
        Steam,
        Crossplay,
        Dedicated
    }

    /// <summary>
    /// The character and world or server that Continue resumes, kept as one line of text.
    /// </summary>
    internal sealed class ResumeSelection
    {
        private const char Separator = '|';
        private const char Escape = '\\';

        private readonly string profileFilename;
        private readonly long playerId;
        private readonly long worldUid;

        internal ResumeSelection(string profileFilename, long playerId, ResumeKind kind, string target, long worldUid, ushort port, string owner)
        {
            this.profileFilename = profileFilename;
            this.playerId = playerId;
            Kind = kind;
            Target = target;
            this.worldUid = worldUid;
            Port = port;
            Owner = owner;
        }

        internal ResumeKind Kind { get; }
        /// <summary>
        /// The world name, Steam id, PlayFab id or host, by Kind.
        /// </summary>
        internal string Target { get; }
        internal ushort Port { get; }
        internal string Owner { get; }

        /// <summary>
        /// Backslashes are doubled before bars are escaped, so added escapes are not doubled again.
        /// Example: profile "a|b", id 3, World, target "w", uid 9, port 0 and a null owner encode
        /// to a\|b|3|World|w|9|0|, and the null owner comes back as an empty string.
        /// </summary>
        internal string Encode()
        {
            string[] fields =
            {
                profileFilename, playerId.ToString(CultureInfo.InvariantCulture), Kind.ToString(), Target,
                worldUid.ToString(CultureInfo.InvariantCulture), Port.ToString(CultureInfo.InvariantCulture), Owner
            };
            // Escaping the separator, the escape itself and line breaks keeps every name intact
            // on one line of the config file.
            return string.Join(Separator.ToString(), Array.ConvertAll(fields, field => (field ?? "")
                .Replace("\\", "\\\\").Replace("|", "\\|").Replace("\n", "\\n").Replace("\r", "\\r")));
        }

        /// <summary>
        /// Returns null for empty or malformed text.
        /// </summary>
        internal static ResumeSelection Decode(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            // An escape takes the next character literally, except n and r, which become line
            // breaks; an escape as the last character makes the text malformed.
            for (int index = 0; index < text.Length; index++)
            {
                char character = text[index];
                if (character == Separator)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (character != Escape)
                    field.Append(character);
                else if (++index == text.Length)
                    return null;
                else
                    field.Append(text[index] == 'n' ? '\n' : text[index] == 'r' ? '\r' : text[index]);
            }
            fields.Add(field.ToString());

            // Exactly seven fields are needed, so one fewer or one more fails. Enum.TryParse also
            // accepts digits, so IsDefined rejects undefined numbers such as 7; the port allows no
            // sign or spaces and nothing over 65535.
            if (fields.Count != 7 ||
                !long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long playerId) ||
                !Enum.TryParse(fields[2], out ResumeKind kind) || !Enum.IsDefined(typeof(ResumeKind), kind) ||
                !long.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out long worldUid) ||
                !ushort.TryParse(fields[5], NumberStyles.None, CultureInfo.InvariantCulture, out ushort port))
                return null;
            return new ResumeSelection(fields[0], playerId, kind, fields[3], worldUid, port, fields[6]);
        }

        internal bool MatchesProfile(string filename, long id)
        {
            return filename == profileFilename && id == playerId;
        }

        internal bool MatchesWorld(string name, long uid)
        {
            // Only a World selection can match, and names compare by exact ordinal text.
            return Kind == ResumeKind.World && name == Target && uid == worldUid;
        }

        internal bool TryGetSteamId(out ulong steamId)
        {
            // Digits only: a sign, spaces or a value beyond ulong fail.
            return ulong.TryParse(Target, NumberStyles.None, CultureInfo.InvariantCulture, out steamId);
        }
    }
}
