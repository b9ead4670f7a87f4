/*
 * Holds the settings shared by the IS25 driver operations: values copied from the algorithm
 * object, register masks, and the before- and after-programming register values that the
 * operations fill in as they run. The constructor zeroes the masks, sets the reporting text and
 * allocates some snapshot arrays. AlgoIs25.Init then overwrites several fields through an object
 * initializer.
 */
using AlgoDioBase;
using AlgoDioBase.StdOperations;

namespace AlgoDallariaIs25
{
    public class AlgoIs25AlgorithmSettings : StdSpiAlgorithmSettings
    {
        /// <summary>
        /// Back-reference to the owning algorithm, given at construction.
        /// </summary>
        public AlgoIs25 Ref;

        public AlgoIs25AlgorithmSettings(AlgoIs25 classRef)
        {
            Ref = classRef;
            StatusRegisterDefaultValue = 0x00;
            StatusRegisterMask = 0x00;
            FunctionRegisterMask = 0x00;
            SecurityRegisterMask = 0x00;
            InformationRowErasable = false;
            ReadRegisterMask = 0x00;
            ExtReadRegisterMask = 0x00;
            PpbRegisterMask = 0x00;
            BankAddressRegisterMask = 0x00;
            QuadDefault = false;
            // Reporting text. The ASP operation changes it only after writing password protection
            // mode.
            PasswordProtected = "Password is NOT Protected";
            PpbSettingsAfterProgramming = "NOT ENABLED";
            ConfigRegister1Mask = 0x00;
            // The ASP snapshots start as one byte each. The ASP verify step replaces
            // AspRegAfterProgramming with a two-byte read.
            AspRegBeforeProgramming = new byte[1];
            AspRegAfterProgramming = new byte[1];
            // The configuration snapshot and init arrays are allocated as eight zero bytes.
            ConfigRegisterBeforeProgramming = new byte[8];
            ConfigRegisterAfterProgramming = new byte[8];
            ProtManRegisterBeforeProgramming = 0x00;
            ProtManRegisterAfterProgramming = 0x00;
            ConfigRegisterInitValue = new byte[8];
            OtpControlByteBeforeProgramming = 0x00;
            OtpControlByteAfterProgramming = 0x00;
        }

        /// <summary>
        /// These two arrays are not allocated by the constructor, so they stay null until something
        /// assigns them.
        /// </summary>
        public byte[] Is25StatusRegisterDefault { get; set; }
        public byte[] Is25StatusRegisterMask { get; set; }
        public byte FunctionRegisterMask { get; set; }
        public byte SecurityRegisterMask { get; set; }
        public bool InformationRowErasable { get; set; }
        public bool QuadDefault { get; set; }
        public byte ReadRegisterMask { get; set; }
        public byte ExtReadRegisterMask { get; set; }
        /// <summary>
        /// AlgoIs25.Init sets this. The AutoBoot verify and Validate index it once per register
        /// byte, so it needs at least four bytes.
        /// </summary>
        public byte[] AutoBootRegisterMask { get; set; }
        public byte PpbRegisterMask { get; set; }
        public byte BankAddressRegisterMask { get; set; }

        // Settings after reading
        public byte StatusRegisterDefaultValue { get; set; }

        // Function register
        public byte FunctionRegisterBeforeProgramming { get; set; }
        public byte FunctionRegisterAfterProgramming { get; set; }

        // Read Register
        public byte ReadRegisterBeforeProgramming { get; set; }
        public byte ReadRegisterAfterProgramming { get; set; }

        public byte ExtReadRegisterBeforeProgramming { get; set; }
        public byte ExtReadRegisterAfterProgramming { get; set; }

        //Autoboot Register
        public byte[] AutoBootRegBeforeProgramming { get; set; }
        /// <summary>
        /// The AutoBoot Run stores the read-back before any write, byte-reversed. Its verify step
        /// stores the masked, reversed read-back here. Both stay null until that operation runs.
        /// </summary>
        public byte[] AutoBootRegAfterProgramming { get; set; }

        //ASP Register
        public byte[] AspRegBeforeProgramming { get; set; }
        /// <summary>
        /// The ASP verify step stores the two-byte read-back here in reversed order.
        /// </summary>
        public byte[] AspRegAfterProgramming { get; set; }

        //Bank Address Register
        public byte BankAddressRegisterBeforeProgramming { get; set; }
        public byte BankAddressRegisterAfterProgramming { get; set; }

        //PPB Access register
        public string PpbSettingsAfterProgramming { get; set; }

        //Password register
        public string PasswordProtected { get; set; }

        //Data learning register
        public byte DataLearningBeforeProgramming { get; set; }
        public byte DataLearningAfterProgramming { get; set; }

        //Config Register 1
        public byte ConfigRegister1Mask { get; set; }

        //Config Register 2
        public byte[] ConfigRegisterBeforeProgramming { get; set; }
        public byte[] ConfigRegisterAfterProgramming { get; set; }

        //Protection Mode register
        public byte ProtManRegisterBeforeProgramming { get; set; }
        public byte ProtManRegisterAfterProgramming { get; set; }

        public byte[] ConfigRegisterInitValue { get; set; }

        //Information row register
        public byte OtpControlByteBeforeProgramming { get; set; }
        public byte OtpControlByteAfterProgramming { get; set; }

    }
}
