/*
 * Exercises the teldanex wrapper with xUnit facts, each checking one call's result code, returned
 * string or list. xUnit builds a new class instance per fact, and the constructor calls
 * SOF_LoadLibrary, so login, user ID and PIN retries start over in every test. The helpers fix the
 * device, container and key index 1, so signing and verification use the same certificate. Signing
 * needs SOF_GetDeviceInstance and then SOF_Login first. Calls report 0 for success, and string
 * calls report failure as "".
 */
using System.Collections.Generic;
using System.Text;
using Xunit;

// The stand-in in stubs/ keeps one token per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs teldanex against the stand-in for the helper library; its token is stubs/token.json. Every
/// test starts from SOF_LoadLibrary, which restarts that token.
/// </summary>
public class TeldanexTests
{
    /// <summary>
    /// These must match the token's contents; the user-list fact expects the entry
    /// "CommonName||Container".
    /// </summary>
    private const string Device = "USB Token 1", App = "SIGN_APP", Container = "SignContainer";
    private const string Pin = "123456", CommonName = "Teldanex Test Signer";
    /// <summary>
    /// The digest id these tests treat as accepted: SOF_SetDigestMethod takes 1 and refuses 2.
    /// </summary>
    private const int SGD_SM3 = 1;
    private readonly teldanex.teldanex token = new teldanex.teldanex();

    public TeldanexTests()
    {
        Assert.Equal(0, token.SOF_LoadLibrary());
    }

    /// <summary>
    /// The order matters, since SOF_Login follows opening the device; without login, signing
    /// returns "" and sets a non-zero last error.
    /// </summary>
    private void OpenAndLogin()
    {
        Assert.Equal(0, token.SOF_GetDeviceInstance(Device, App));
        Assert.Equal(0, token.SOF_Login(Pin));
    }

    private string Cert()
    {
        return token.SOF_ExportUserCert(Device, Container, 1);
    }

    /// <summary>
    /// Passes the UTF-8 byte count rather than the string length, so "é" counts as 2 and not 1.
    /// </summary>
    private string Sign(string data)
    {
        return token.SOF_SignDataEx(Device, Container, 1, data, Encoding.UTF8.GetByteCount(data));
    }

    /// <summary>
    /// Exports the certificate again on every call, so verification always uses the key the helper
    /// signed with.
    /// </summary>
    private int Verify(string data, string signed)
    {
        return token.SOF_VerifySignedDataEx(Device, Cert(), SGD_SM3, data, signed);
    }

    [Fact]
    public void LoadLibraryRestartsTheTokenLoggedOut()
    {
        OpenAndLogin();
        Assert.NotEqual("", Sign("text"));
        // Reloading mid-test drops the login, so the next Sign returns "".
        Assert.Equal(0, token.SOF_LoadLibrary());
        Assert.Equal("", Sign("text"));
    }

    [Fact]
    public void EnumDeviceListsBothDevices()
    {
        Assert.Equal(new List<string> { "USB Token 0", "USB Token 1" }, token.SOF_EnumDevice());
    }

    [Fact]
    public void GetDeviceInstanceOpensAKnownDevice()
    {
        Assert.Equal(0, token.SOF_GetDeviceInstance(Device, App));
    }

    [Fact]
    public void GetUserListGivesCommonNameAndContainer()
    {
        Assert.Equal(new List<string> { CommonName + "||" + Container }, token.SOF_GetUserList(Device));
    }

    [Fact]
    public void ExportUserCertGivesACertificateThatGetCertInfoReads()
    {
        // The selector 0x31 yields the bare common name, while 0x07 yields it as "/CN=…".
        Assert.Equal(CommonName, token.SOF_GetCertInfo(Cert(), 0x31));
    }

    [Fact]
    public void LoginWithTheRightPinSucceeds()
    {
        OpenAndLogin();
    }

    [Fact]
    public void GetPinRetryCountStartsFull()
    {
        // After each restart the count is 6.
        Assert.Equal(6, token.SOF_GetPinRetryCount());
    }

    [Fact]
    public void SignedDataVerifiesWithTheExportedCertificate()
    {
        OpenAndLogin();
        string signed = Sign("text to sign");
        Assert.NotEqual("", signed);
        Assert.Equal(0, Verify("text to sign", signed));
    }

    [Fact]
    public void SetDigestMethodKeepsSm3AndRefusesOthers()
    {
        Assert.Equal(0, token.SOF_SetDigestMethod(Device, SGD_SM3));
        Assert.NotEqual(0, token.SOF_SetDigestMethod(Device, 2));
    }

    [Fact]
    public void SignatureUnderOneUserIdFailsUnderAnother()
    {
        OpenAndLogin();
        // The user ID set before signing must match the one active during verification; switching
        // it afterwards makes the same signature fail.
        Assert.Equal(0, token.SOF_SetUserID("alice"));
        string signed = Sign("text to sign");
        Assert.Equal(0, Verify("text to sign", signed));
        Assert.Equal(0, token.SOF_SetUserID("bob"));
        Assert.NotEqual(0, Verify("text to sign", signed));
    }

    [Fact]
    public void GetCertInfoReadsSerialAndSubject()
    {
        Assert.Equal("0B0648446A5FB91D9912713C25D5EDD16F7DB5A4", token.SOF_GetCertInfo(Cert(), 0x02));
        Assert.Equal("/CN=" + CommonName, token.SOF_GetCertInfo(Cert(), 0x07));
    }

    [Fact]
    public void GetLastErrorReportsTheUnknownDeviceThatFailed()
    {
        int rtn = token.SOF_GetDeviceInstance("No Such Token", App);
        Assert.NotEqual(0, rtn);
        Assert.Equal(rtn, token.SOF_GetLastError());
    }

    [Fact]
    public void WrongPinLowersTheRetryCountAndTheRightPinRestoresIt()
    {
        Assert.Equal(0, token.SOF_GetDeviceInstance(Device, App));
        Assert.NotEqual(0, token.SOF_Login("000000"));
        // One wrong PIN lowers the count from 6 to 5, and a correct login brings it back to 6.
        Assert.Equal(5, token.SOF_GetPinRetryCount());
        Assert.Equal(0, token.SOF_Login(Pin));
        Assert.Equal(6, token.SOF_GetPinRetryCount());
    }

    [Fact]
    public void SigningBeforeLoginFails()
    {
        Assert.Equal(0, token.SOF_GetDeviceInstance(Device, App));
        Assert.Equal("", Sign("text"));
        Assert.NotEqual(0, token.SOF_GetLastError());
    }

    [Fact]
    public void SignatureOverOtherDataFailsToVerify()
    {
        OpenAndLogin();
        Assert.NotEqual(0, Verify("other text", Sign("text to sign")));
    }

    [Fact]
    public void ValuesMissingFromTheReplyReadAsZeroAndEmpty()
    {
        // Absent keys give the defaults 0 and "", whatever the reply's rtn value.
        Assert.Equal(0, token.GetIntValue("{\"rtn\":7}", "retryCount"));
        Assert.Equal("", token.GetStringValue("{\"rtn\":7}", "cert"));
    }
}
