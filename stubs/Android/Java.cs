// Part of the Android stand-in: the Java types that TAC Mobile calls (Java.Lang, Java.IO,
// Java.Security, Javax.Crypto, Java.Interop), done plainly on .NET.
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using StandIn;

namespace Java.Lang
{
    /// <summary>Base of every Java object; Dispose releases nothing here.</summary>
    public class Object : System.IDisposable
    {
        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message)
        {
        }
    }

    public class SecurityException : Exception
    {
        public SecurityException(string message) : base(message)
        {
        }
    }

    public class IllegalArgumentException : Exception
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }

    public interface ICharSequence
    {
    }

    /// <summary>A Java class object; it names a .NET type here.</summary>
    public sealed class Class : Object
    {
        private Class(System.Type type)
        {
            this.Type = type;
        }

        public System.Type Type { get; }

        public string Name => this.Type.FullName;

        public static Class FromType(System.Type type)
        {
            return new Class(type);
        }
    }

    public sealed class Runtime : Object
    {
        private static readonly Runtime Instance = new Runtime();

        public static Runtime GetRuntime()
        {
            return Instance;
        }

        /// <summary>Runs a program of the phone's own system/bin folder as a real process.</summary>
        public Process Exec(string program)
        {
            string path = Path.Combine(Device.Current.DataFolder, "system", "bin", program);
            if (!System.IO.File.Exists(path))
            {
                throw new Java.IO.IOException("Cannot run program \"" + program + "\": error=2, No such file or directory");
            }

            var info = new System.Diagnostics.ProcessStartInfo(path)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            return new Process(System.Diagnostics.Process.Start(info));
        }
    }

    public sealed class Process : Object
    {
        private readonly System.Diagnostics.Process process;

        internal Process(System.Diagnostics.Process process)
        {
            this.process = process;
        }

        public Stream OutputStream => this.process.StandardInput.BaseStream;

        public Stream InputStream => this.process.StandardOutput.BaseStream;

        public Stream ErrorStream => this.process.StandardError.BaseStream;

        public int WaitFor()
        {
            this.process.WaitForExit();
            return this.process.ExitCode;
        }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message)
        {
        }
    }

    public sealed class File : Java.Lang.Object
    {
        public File(string path)
        {
            this.AbsolutePath = Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }

    public class Reader : Java.Lang.Object
    {
        internal TextReader Text;
    }

    public class Writer : Java.Lang.Object
    {
        internal TextWriter Text;
    }

    public sealed class InputStreamReader : Reader
    {
        public InputStreamReader(Stream stream)
        {
            this.Text = new StreamReader(stream);
        }
    }

    public sealed class BufferedReader : Reader
    {
        public BufferedReader(Reader reader)
        {
            this.Text = reader.Text;
        }

        public string ReadLine()
        {
            return this.Text.ReadLine();
        }
    }

    public sealed class OutputStreamWriter : Writer
    {
        public OutputStreamWriter(Stream stream)
        {
            this.Text = new StreamWriter(stream);
        }
    }

    public sealed class BufferedWriter : Writer
    {
        public BufferedWriter(Writer writer)
        {
            this.Text = writer.Text;
        }

        public void Write(string text)
        {
            this.Text.Write(text);
        }

        public void Flush()
        {
            this.Text.Flush();
        }

        public void Close()
        {
            this.Text.Close();
        }
    }
}

namespace Java.Security
{
    public interface IKey
    {
    }

    /// <summary>The Android key store: keys kept by the device, per alias.</summary>
    public sealed class KeyStore : Java.Lang.Object
    {
        private KeyStore()
        {
        }

        public static KeyStore GetInstance(string type)
        {
            if (type != "AndroidKeyStore")
            {
                throw new Java.Lang.Exception("KeyStore " + type + " not found");
            }

            return new KeyStore();
        }

        public void Load(object parameter)
        {
        }

        public IKey GetKey(string alias, char[] password)
        {
            return Device.Current.State.Keys.TryGetValue(alias, out StoredKey key) ? key : null;
        }
    }
}

namespace Java.Security.Spec
{
    public interface IAlgorithmParameterSpec
    {
    }
}

namespace Javax.Crypto
{
    using Android.Security.Keystore;
    using Java.Security;

    public enum CipherMode
    {
        EncryptMode = 1,
        DecryptMode = 2,
    }

    public sealed class KeyGenerator : Java.Lang.Object
    {
        private KeyGenParameterSpec spec;

        private KeyGenerator()
        {
        }

        /// <summary>
        /// Ignores both algorithm and provider, unlike Android, which throws for a name it does not
        /// know.
        /// </summary>
        public static KeyGenerator GetInstance(string algorithm, string provider)
        {
            return new KeyGenerator();
        }

        public void Init(Java.Security.Spec.IAlgorithmParameterSpec spec)
        {
            this.spec = (KeyGenParameterSpec)spec;
        }

        /// <summary>Stores a new AES key under the spec's alias, bound to the current screen lock.</summary>
        public IKey GenerateKey()
        {
            var key = new StoredKey
            {
                Bytes = RandomNumberGenerator.GetBytes(32),
                AuthenticationRequired = this.spec.UserAuthenticationRequired,
                ValiditySeconds = this.spec.ValiditySeconds,
                LockEpoch = Device.Current.State.LockEpoch,
            };
            Device.Current.State.Keys[this.spec.Alias] = key;
            Device.Current.SaveState();
            return key;
        }
    }

    public sealed class Cipher : Java.Lang.Object
    {
        private StoredKey key;

        private Cipher()
        {
        }

        public static Cipher GetInstance(string transformation)
        {
            // Ignores the transformation, unlike Android, which picks the algorithm, block mode
            // and padding from it.
            return new Cipher();
        }

        /// <summary>
        /// Checks the key as Android's key store does: a key made under a screen lock that has
        /// since been removed is invalidated, and one that needs authentication needs a recent one.
        /// </summary>
        public void Init(CipherMode mode, IKey key)
        {
            var stored = key as StoredKey;
            if (stored == null)
            {
                throw new Java.Lang.Exception("java.security.InvalidKeyException: no key");
            }

            DeviceState state = Device.Current.State;
            if (stored.AuthenticationRequired && stored.LockEpoch != state.LockEpoch)
            {
                throw new KeyPermanentlyInvalidatedException("Key permanently invalidated");
            }

            if (stored.AuthenticationRequired &&
                (System.DateTime.UtcNow - state.LastAuthentication).TotalSeconds > stored.ValiditySeconds)
            {
                throw new UserNotAuthenticatedException("User not authenticated");
            }

            // Keeps the key but not the mode in this stub, unlike a real Cipher, which also keeps
            // the mode.
            this.key = stored;
        }

        /// <summary>
        /// Always encrypts with the stored key in CBC mode, whether Init was given EncryptMode or
        /// DecryptMode, unlike a real Cipher, which decrypts in DecryptMode.
        /// </summary>
        public byte[] DoFinal(byte[] input)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = this.key.Bytes;
                return aes.EncryptCbc(input, new byte[16]);
            }
        }
    }
}

namespace Java.Interop
{
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class ExportAttribute : System.Attribute
    {
    }
}
