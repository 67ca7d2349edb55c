/*
 * Writes and reads a single device credential as a DPAPI-encrypted file, on Windows only. Saving
 * trims and encrypts the text, writes it to a unique temporary file, moves it over the target and
 * then narrows the file's ACL. Loading decrypts the bytes and trims the text back. Both paths zero
 * their plaintext and ciphertext byte buffers in finally blocks, whatever the outcome.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace ZaldaLor.Analyzer.Core.Storage;

/// <summary>
/// Stores the rotating device secret outside user settings. Windows protects
/// it with DPAPI LocalMachine scope, so the background service can decrypt it
/// while the service account itself is not required to be an administrator.
/// </summary>
public sealed class DeviceCredentialStore
{
    private readonly AppPaths _paths;

    public DeviceCredentialStore(AppPaths paths)
    {
        _paths = paths;
    }

    public async Task SaveAsync(string credential, CancellationToken cancellationToken = default)
    {
        // The platform check comes before the argument check, so callers on other systems get
        // PlatformNotSupportedException even for blank input.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Persistent device credentials are supported only on Windows.");
        }
        if (string.IsNullOrWhiteSpace(credential))
        {
            throw new ArgumentException("A device credential is required.", nameof(credential));
        }
        _paths.EnsureCreated();
        var source = Encoding.UTF8.GetBytes(credential.Trim());
        byte[]? protectedBytes = null;
        var temporaryFile = $"{_paths.DeviceCredentialFile}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            // With no extra entropy and LocalMachine scope, any process on this machine can
            // decrypt these bytes. The ACL applied after the move is what narrows access to the
            // file.
            protectedBytes = ProtectedData.Protect(source, optionalEntropy: null, DataProtectionScope.LocalMachine);
            await File.WriteAllBytesAsync(temporaryFile, protectedBytes, cancellationToken);
            File.Move(temporaryFile, _paths.DeviceCredentialFile, overwrite: true);
            // The ACL is set on the final file after the move. A failure to set it is swallowed
            // inside ApplyWindowsFileAccess.
            ApplyWindowsFileAccess(_paths.DeviceCredentialFile);
        }
        finally
        {
            // Only the byte arrays can be cleared; the credential string itself stays in managed
            // memory.
            CryptographicOperations.ZeroMemory(source);
            if (protectedBytes is not null)
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
            }
            if (File.Exists(temporaryFile))
            {
                File.Delete(temporaryFile);
            }
        }
    }

    public async Task<string?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file means no credential and returns null on any platform, since this check
        // comes before the Windows check.
        if (!File.Exists(_paths.DeviceCredentialFile))
        {
            return null;
        }
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("A Windows-protected device credential cannot be read on this platform.");
        }
        var protectedBytes = await File.ReadAllBytesAsync(_paths.DeviceCredentialFile, cancellationToken);
        byte[]? source = null;
        try
        {
            source = ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, DataProtectionScope.LocalMachine);
            var value = Encoding.UTF8.GetString(source).Trim();
            // A value that is blank after trimming counts as absent.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (CryptographicException exception)
        {
            // Ciphertext from another machine or damaged bytes surface as InvalidDataException,
            // with the DPAPI error as the inner exception.
            throw new InvalidDataException("The local Bridge device credential cannot be read.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
            if (source is not null)
            {
                CryptographicOperations.ZeroMemory(source);
            }
        }
    }

    private static void ApplyWindowsFileAccess(string filePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            var installerIdentity = WindowsIdentity.GetCurrent().User;
            if (installerIdentity is null)
            {
                // Without a user SID the file keeps whatever ACL it inherited.
                return;
            }
            var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var fileSecurity = new FileSecurity();
            // Protection without preserved inheritance removes every inherited entry, leaving only
            // the three rules added below.
            fileSecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            fileSecurity.AddAccessRule(new FileSystemAccessRule(localSystem, FileSystemRights.FullControl, AccessControlType.Allow));
            fileSecurity.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, AccessControlType.Allow));
            // The installer or local administrator needs read/write ACL access to create and replace the file.
            fileSecurity.AddAccessRule(new FileSystemAccessRule(installerIdentity, FileSystemRights.FullControl, AccessControlType.Allow));
            new FileInfo(filePath).SetAccessControl(fileSecurity);
        }
        catch (UnauthorizedAccessException)
        {
            // A local ACL is defense in depth; DPAPI LocalMachine remains mandatory.
        }
        catch (PlatformNotSupportedException)
        {
            // The guarded caller already ensures a Windows runtime.
        }
    }
}
