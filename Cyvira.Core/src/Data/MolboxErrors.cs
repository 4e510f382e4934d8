/*
 * Turns numeric molbox error codes into readable messages from a fixed table, and GetError formats
 * both known and unknown codes.
 */
using System.Collections.Immutable;
using Cyvira.Core.Util;
using static System.String;

namespace Cyvira.Core.Data
{
    public static class MolboxErrors
    {
        /// <summary>
        /// The codes are not contiguous: 10, 16, 28, 33, 36 and 43 are absent and fall to the
        /// unknown-code message. ToImmutableDictionary throws on duplicate keys, so adding a code
        /// that is already listed fails when the class is first used.
        /// </summary>
        private static readonly ImmutableDictionary<int, string> Errors =
            new (int, string)[]
                {
                    (0, "OK"),
                    (1, "molbloc flow is too great"),
                    (2, "Text argument is too long"),
                    (3, "User defined coefficient cannot be 0"),
                    (4, "External device not detected"),
                    (5, "External device improperly configured"),
                    (6, "Numeric argument missing or out of range"),
                    (7, "Missing or improper command argument(s)"),
                    (8, "External device timeout error"),
                    (9, "Unknown command"),
                    (11, "Command missing argument"),
                    (12, "System overpressured"),
                    (13, "Text detected in numeric field"),
                    (14, "User unit not defined"),
                    (15, "Averaging cycle not started"),
                    (17, "Selected gas not available"),
                    (18, "Command not yet available"),
                    (19, "Not supported"),
                    (20, "Not supported"),
                    (21, "User device not defined"),
                    (22, "Pressure is not stable"),
                    (23, "Option not available or installed"),
                    (24, "molbloc not detected"),
                    (25, "Transducer out of calibration"),
                    (26, "COM port failed to initialize"),
                    (27, "Internal device #1, 2 or 3 timeout error"),
                    (29, "Busy averaging"),
                    (30, "Fatal mass flow calculation error"),
                    (31, "molbloc EEPROM is full"),
                    (32, "molbloc gas not found"),
                    (34, "molbloc is write protected"),
                    (35, "molbloc write error"),
                    (37, "Gas table is full"),
                    (38, "Selected range not available"),
                    (39, "molbloc verify error"),
                    (40, "molbloc read error"),
                    (41, "molbloc invalid"),
                    (42, "PRT measurement error"),
                    (44, "Entry already exists"),
                    (45, "Argument not allowed"),
                    (46, "The leak is too large"),
                    (47, "Temperature change was too great"),
                    (48, "Offset was excessive. Check tare"),
                    (49, "Possible upstream leak"),
                    (50, "Possible downstream leak")
                }.ToImmutableDictionary(x => x.Item1, x => x.Item2);

        /// <summary>
        /// Scans the entries for a matching key rather than indexing into the dictionary.
        /// GetError(9) gives "Molbox Error with code (9): Unknown command.", while GetError(10)
        /// gives "Unknown Molbox Error with code (10).", and code 0 is also worded as an error.
        /// </summary>
        public static string GetError(int code) =>
            Errors.TryFind(kvp => kvp.Key == code)
                .Match(
                    () => $"Unknown Molbox Error with code ({code}).",
                    kvp => $"Molbox Error with code ({code}): {kvp.Value}.");
    }
}
