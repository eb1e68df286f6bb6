// The library's example: the calls a program makes to sign a text with the token and check it.
// Usage: dotnet run --project example -- PIN TEXT
using System;
using System.Text;

// Runs one signing round trip against the token: load the library, use the first enumerated
// device, take the container from its first user entry, export that certificate, log in with the
// PIN, then sign the text and verify the signature with the certificate. Ok reports each step's
// return code and gives only zero as success.
if (args.Length < 2)
{
    Console.WriteLine("usage: example PIN TEXT");
    return 2;
}
string pin = args[0], text = args[1];
var token = new teldanex.teldanex();

// A nonzero code prints the token's last error as eight hex digits; for example, error 10 shows as
// 0x0000000A.
bool Ok(string call, int rtn)
{
    Console.WriteLine(rtn == 0 ? call + ": ok" : $"{call}: failed, error 0x{token.SOF_GetLastError():X8}");
    return rtn == 0;
}

if (!Ok("SOF_LoadLibrary", token.SOF_LoadLibrary()))
    return 1;
var devices = token.SOF_EnumDevice();
Console.WriteLine("devices: " + string.Join(", ", devices));
// The || short-circuits, so no instance is requested when no device was found.
if (devices.Count == 0 || !Ok("SOF_GetDeviceInstance", token.SOF_GetDeviceInstance(devices[0], "SIGN_APP")))
    return 1;
string device = devices[0];
// Each user is "subject CN||container name".
string[] user = token.SOF_GetUserList(device)[0].Split(new[] { "||" }, StringSplitOptions.None);
// Taking the last piece still gives the container name if the CN itself contains "||".
string container = user[user.Length - 1];
Console.WriteLine("container: " + container);
string cert = token.SOF_ExportUserCert(device, container, 1);
Console.WriteLine("subject CN: " + token.SOF_GetCertInfo(cert, 0x31));
bool loggedIn = Ok("SOF_Login", token.SOF_Login(pin));
// This is printed before the login result is checked, so a wrong PIN still shows the remaining
// attempts.
Console.WriteLine("PIN retries left: " + token.SOF_GetPinRetryCount());
if (!loggedIn)
    return 1;
Ok("SOF_SetDigestMethod", token.SOF_SetDigestMethod(device, 1)); // SGD_SM3
Ok("SOF_SetUserID", token.SOF_SetUserID("1234567812345678"));
// The length is in UTF-8 bytes, not characters: "é" counts as 2.
string signed = token.SOF_SignDataEx(device, container, 1, text, Encoding.UTF8.GetByteCount(text));
// Signing failure gives an empty string, yet verification still runs.
Console.WriteLine(signed != "" ? "signature: " + signed : $"SOF_SignDataEx: failed, error 0x{token.SOF_GetLastError():X8}");
return Ok("SOF_VerifySignedDataEx", token.SOF_VerifySignedDataEx(device, cert, 1, text, signed)) ? 0 : 1;
