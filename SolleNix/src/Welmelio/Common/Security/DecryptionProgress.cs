using System.Security.Cryptography;

namespace Welmelio.Common.Security
{
    //Reports progress of decryption..

    public delegate void DecryptionProgress(float progress);


}
