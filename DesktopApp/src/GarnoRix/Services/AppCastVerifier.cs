/*
 * A signature checker for NetSparkle that reports no key information and answers Invalid for every
 * signature, whether on bytes, a file or a string; SecurityMode is only stored.
 */
using GarnoRix.Common.Services;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.Enums;

namespace GarnoRix.Services
{
    class AppCastVerifier : ISignatureVerifier
    {
        public bool HasValidKeyInformation()
        {
            return false;
        }

        public ValidationResult VerifySignature(string signature, byte[] dataToVerify)
        {
            return ValidationResult.Invalid;
        }

        public ValidationResult VerifySignatureOfFile(string signature, string binaryPath)
        {
            return ValidationResult.Invalid;
        }

        public ValidationResult VerifySignatureOfString(string signature, string data)
        {
            return ValidationResult.Invalid;
        }

        public SecurityMode SecurityMode { get; set; }
    }
}
