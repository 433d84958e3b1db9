/*
 * Decides whether the program may run. The first run starts a 30-day trial whose start is kept in
 * license.json in the data folder. A licence key is "payload.signature", both in Base64: the
 * payload is the machine code it is issued for, and the signature is the maker's RSA SHA-256
 * signature of it, checked against the public key below. Only the maker holds the private key, so
 * no key can be made here; a key is stored only when its signature verifies and it names this
 * machine's code.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MemberOrganizationSystem.Data;
using MemberOrganizationSystem.Models;

namespace MemberOrganizationSystem.Services;

public static class LicenseService
{
    public const int TrialDays = 30;

    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAj40gYUwyuFXpyWqEaf5I
        5BMeRrW9kPB64QI1SAukuHN2LYKSex29rglIqIrJtbpkPaugNKBy9e6Kbz07HS1a
        tltzRtAIgMddgEz7MSaPOmIq/MBknjxygM40ISNzFd0v9bMIOwrKrJUlmhAv4gbR
        izgIBw7pP5rq2HpBGBYSPqneHmhJXmf6dMSrN9qu8lfcKFpbFEOeyg3fc+Ii9sfz
        EWmHZm9alJaxG2DNN/t942bpR1AnV8BphBYfg9AhtozLQriaYZqe3IiBC+dubM5T
        mzAY35DaJvBEEfUXRvZ7SaN5oC2C+z4s+eUalXZlslZcnP/y0hgD+MHs8ck2XREn
        UwIDAQAB
        -----END PUBLIC KEY-----
        """;

    public static string LicenseFilePath => Path.Combine(AppDbContext.DataFolder, "license.json");

    /// <summary>
    /// Derived from this machine's name and domain, so a key issued for one machine does not
    /// activate another.
    /// </summary>
    public static string MachineCode
    {
        get
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"MemberOrganizationSystem|{Environment.MachineName}|{Environment.UserDomainName}"));
            return string.Join("-", Convert.ToHexString(hash, 0, 10).Chunk(4).Select(x => new string(x)));
        }
    }

    public static LicenseStatus GetCurrentStatus()
    {
        var machineCode = MachineCode;
        LicenseFile file;
        try
        {
            file = ReadOrStartTrial();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new LicenseStatus
            {
                MachineCode = machineCode,
                StateText = "授權資料無法讀取",
                Message = "授權檔已損毀或無法讀取，請聯絡客服取得授權碼。"
            };
        }

        var expires = file.TrialStartedAt.AddDays(TrialDays);
        if (file.LicenseKey is not null && Verify(file.LicenseKey, machineCode) is null)
        {
            return new LicenseStatus
            {
                MachineCode = machineCode,
                StateText = "已授權",
                Message = "本機已完成授權，可正式使用。",
                TrialStartedAt = file.TrialStartedAt,
                TrialExpiresAt = expires,
                IsActivated = true,
                CanRun = true
            };
        }

        var now = DateTime.Now;
        var canRun = now < expires;
        return new LicenseStatus
        {
            MachineCode = machineCode,
            StateText = canRun ? "試用中" : "試用已到期",
            Message = canRun
                ? $"試用期剩餘 {Math.Ceiling((expires - now).TotalDays):N0} 天，到期後須輸入授權碼才能繼續使用。"
                : "試用期已結束，請將本機機碼提供給客服以取得授權碼。",
            TrialStartedAt = file.TrialStartedAt,
            TrialExpiresAt = expires,
            CanRun = canRun
        };
    }

    public static bool TryActivate(string key, out string message)
    {
        key = key.Trim();
        var error = Verify(key, MachineCode);
        if (error is not null)
        {
            message = error;
            return false;
        }

        LicenseFile file;
        try
        {
            file = ReadOrStartTrial();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // The licence file cannot be read: the verified key goes into a new one.
            file = new LicenseFile(DateTime.Now, null);
        }

        WriteFile(file with { LicenseKey = key });
        message = "授權成功，感謝您的使用。";
        return true;
    }

    /// <summary>
    /// Returns null when the key's signature verifies and it names the given machine code, else
    /// the reason it is refused.
    /// </summary>
    private static string? Verify(string key, string machineCode)
    {
        var parts = key.Split('.');
        byte[] payload, signature;
        try
        {
            if (parts.Length != 2) return "授權碼格式不正確。";
            payload = Convert.FromBase64String(parts[0]);
            signature = Convert.FromBase64String(parts[1]);
        }
        catch (FormatException)
        {
            return "授權碼格式不正確。";
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(PublicKeyPem);
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            return "授權碼簽章驗證失敗，請確認授權碼是否完整。";
        if (Encoding.UTF8.GetString(payload).Trim() != machineCode)
            return "此授權碼不是發給本機的，請確認本機機碼。";
        return null;
    }

    /// <summary>
    /// Reads the licence file; when there is none, this is the first run and the trial starts now.
    /// </summary>
    private static LicenseFile ReadOrStartTrial()
    {
        if (File.Exists(LicenseFilePath))
            return JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(LicenseFilePath)) ?? throw new JsonException();
        var file = new LicenseFile(DateTime.Now, null);
        WriteFile(file);
        return file;
    }

    private static void WriteFile(LicenseFile file)
    {
        Directory.CreateDirectory(AppDbContext.DataFolder);
        File.WriteAllText(LicenseFilePath, JsonSerializer.Serialize(file));
    }

    private sealed record LicenseFile(DateTime TrialStartedAt, string? LicenseKey);
}
