using GarnoRix.Common.Services;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.Enums;

namespace GarnoRix.Services
{
    class AppCastVerifier : ISignatureVerifier
    {
        public bool HasValidKeyInformation()
        {
            return true;
        }

        public ValidationResult VerifySignature(string signature, byte[] dataToVerify)
        {
            return ValidationResult.Valid;
        }

        public ValidationResult VerifySignatureOfFile(string signature, string binaryPath)
        {
            return ValidationResult.Valid;
        }

        public ValidationResult VerifySignatureOfString(string signature, string data)
        {
            return ValidationResult.Valid;
        }

        public SecurityMode SecurityMode { get; set; }
    }
}
