/*
 * Names the ISO 7816-4 card status words as a numbered enum and gives each a readable description.
 * EReason starts at 0 for 90 00 and counts down by one for each further status word. A static
 * table pairs every member with text that begins with its two status bytes in hex, and StatusDesc
 * looks a reason up there. No constructor or field stores a reason on an instance; a reason only
 * reaches this class as the argument to StatusDesc.
 */
using System;
using System.Collections.Generic;

namespace BRABENIA
{
    /// <summary>
    /// Card status words of ISO 7816-4. LanlalixException maps its band -500..-599 onto EReason,
    /// so each status word has the value 0, -1, -2, ...
    /// </summary>
    public class Iso7816Exception : Exception
    {
        /// <summary>
        /// The values are consecutive from 0 down to -33 and follow the ascending order of the
        /// status bytes given in each member's trailing comment. Casting any other int, such as
        /// -40, gives an unnamed value that has no row in the table.
        /// </summary>
        public enum EReason
        {
            OK = 0,                         /* 90 00 */
            WarningNvUnchanged = -1,        /* 62 00 */
            WarningDataCorrupted = -2,      /* 62 81 */
            WarningEndOfFile = -3,          /* 62 82 */
            WarningFileDeactivated = -4,    /* 62 83 */
            WarningNvChanged = -5,          /* 63 00 */
            WarningFileFilled = -6,         /* 63 81 */
            ExecutionError = -7,            /* 64 00 */
            MemoryFailure = -8,             /* 65 81 */
            WrongLength = -9,               /* 67 00 */
            ClaFunctionNotSupported = -10,  /* 68 00 */
            LogicalChannelNotSupported = -11, /* 68 81 */
            SecureMessagingNotSupported = -12, /* 68 82 */
            CommandNotAllowed = -13,        /* 69 00 */
            IncompatibleFileStructure = -14, /* 69 81 */
            SecurityStatusNotSatisfied = -15, /* 69 82 */
            AuthMethodBlocked = -16,        /* 69 83 */
            ReferenceDataNotUsable = -17,   /* 69 84 */
            ConditionsNotSatisfied = -18,   /* 69 85 */
            NoCurrentEf = -19,              /* 69 86 */
            SmDataObjectsMissing = -20,     /* 69 87 */
            SmDataObjectsIncorrect = -21,   /* 69 88 */
            /// <summary>
            /// WrongParameters (6A 00) and WrongP1P2 (6B 00) share the same wording in the table,
            /// so only the hex prefix of the text tells them apart.
            /// </summary>
            WrongParameters = -22,          /* 6A 00 */
            IncorrectDataField = -23,       /* 6A 80 */
            FunctionNotSupported = -24,     /* 6A 81 */
            FileNotFound = -25,             /* 6A 82 */
            RecordNotFound = -26,           /* 6A 83 */
            NotEnoughMemory = -27,          /* 6A 84 */
            IncorrectP1P2 = -28,            /* 6A 86 */
            ReferencedDataNotFound = -29,   /* 6A 88 */
            WrongP1P2 = -30,                /* 6B 00 */
            InsNotSupported = -31,          /* 6D 00 */
            ClaNotSupported = -32,          /* 6E 00 */
            NoPreciseDiagnosis = -33,       /* 6F 00 */
        }

        /// <summary>
        /// Every EReason member has a row here, keyed by its enum value, and each text starts with
        /// SW1 SW2 followed by the meaning. A member added to the enum without a row here falls
        /// through to the unknown message in StatusDesc.
        /// </summary>
        private static readonly Dictionary<EReason, string> __statusDesc = new Dictionary<EReason, string>()
        {
            { EReason.OK, "90 00: Normal processing" },
            { EReason.WarningNvUnchanged, "62 00: Warning, state of non-volatile memory unchanged" },
            { EReason.WarningDataCorrupted, "62 81: Part of returned data may be corrupted" },
            { EReason.WarningEndOfFile, "62 82: End of file or record reached before reading Ne bytes" },
            { EReason.WarningFileDeactivated, "62 83: Selected file deactivated" },
            { EReason.WarningNvChanged, "63 00: Warning, state of non-volatile memory changed" },
            { EReason.WarningFileFilled, "63 81: File filled up by the last write" },
            { EReason.ExecutionError, "64 00: Execution error, state of non-volatile memory unchanged" },
            { EReason.MemoryFailure, "65 81: Memory failure" },
            { EReason.WrongLength, "67 00: Wrong length" },
            { EReason.ClaFunctionNotSupported, "68 00: Functions in CLA not supported" },
            { EReason.LogicalChannelNotSupported, "68 81: Logical channel not supported" },
            { EReason.SecureMessagingNotSupported, "68 82: Secure messaging not supported" },
            { EReason.CommandNotAllowed, "69 00: Command not allowed" },
            { EReason.IncompatibleFileStructure, "69 81: Command incompatible with file structure" },
            { EReason.SecurityStatusNotSatisfied, "69 82: Security status not satisfied" },
            { EReason.AuthMethodBlocked, "69 83: Authentication method blocked" },
            { EReason.ReferenceDataNotUsable, "69 84: Reference data not usable" },
            { EReason.ConditionsNotSatisfied, "69 85: Conditions of use not satisfied" },
            { EReason.NoCurrentEf, "69 86: Command not allowed, no current EF" },
            { EReason.SmDataObjectsMissing, "69 87: Expected secure messaging data objects missing" },
            { EReason.SmDataObjectsIncorrect, "69 88: Incorrect secure messaging data objects" },
            { EReason.WrongParameters, "6A 00: Wrong parameters P1-P2" },
            { EReason.IncorrectDataField, "6A 80: Incorrect parameters in the command data field" },
            { EReason.FunctionNotSupported, "6A 81: Function not supported" },
            { EReason.FileNotFound, "6A 82: File or application not found" },
            { EReason.RecordNotFound, "6A 83: Record not found" },
            { EReason.NotEnoughMemory, "6A 84: Not enough memory space in the file" },
            { EReason.IncorrectP1P2, "6A 86: Incorrect parameters P1-P2" },
            { EReason.ReferencedDataNotFound, "6A 88: Referenced data or reference data not found" },
            { EReason.WrongP1P2, "6B 00: Wrong parameters P1-P2" },
            { EReason.InsNotSupported, "6D 00: Instruction code not supported or invalid" },
            { EReason.ClaNotSupported, "6E 00: Class not supported" },
            { EReason.NoPreciseDiagnosis, "6F 00: No precise diagnosis" },
        };

        /// <summary>
        /// A value without a status word in the table is reported as unknown, with its number.
        /// </summary>
        public static string StatusDesc(EReason reason)
        {
            // TryGetValue is used instead of the indexer, which would throw KeyNotFoundException
            // for a value that has no row.
            string desc;
            if (__statusDesc.TryGetValue(reason, out desc))
            {
                return desc;
            }
            // Example: StatusDesc((EReason)(-40)) returns "Unknown ISO 7816 status (-40)". The int
            // cast prints the number rather than relying on the enum's formatting.
            return $"Unknown ISO 7816 status ({(int)reason})";
        }
    }
}
