/*
 * Turns each device and certificate operation into one JSON request to a native routing function,
 * then reads a single field back from the JSON reply. Each public SOF_ method writes an object
 * whose "function" property names the operation, followed by its arguments. It stores that text in
 * jsonText, encodes it as UTF-8 and passes it to mPluginRouter_Plu, which calls module_main and
 * cuts the reply at its first zero byte. GetIntValue or GetStringValue then scan the reply for the
 * tag that operation returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Runtime.InteropServices;  //用于引用DLL


namespace teldanex
{
     public class teldanex
    {
        /// <summary>
        /// Holds the latest request text. Every SOF_ method overwrites it just before sending, and
        /// no other member reads it.
        /// </summary>
        private string jsonText;
       
        //调用JSON路由的后台动态库hnca_gm_libstd.dll -------------------
        [DllImport("britetor_gm_libstd.dll", CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall)]
        public static extern int module_main(byte[] szInJson, byte[] szOutJson);

        //'去掉多余的00
        private static string ValidString(byte[] input)
        {
            // Sized to the 10240-byte reply buffer that mPluginRouter_Plu passes in.
            var by = new byte[1024 * 10];
            int i;
            // Copies bytes up to the first zero. Afterwards i is the count copied, or input.Length
            // when no zero occurs. For example, bytes 7B 7D 00 00 give i = 2 and decode to "{}".
            for (i = 0; i < input.Length; i++)
            {
                if (input[i] == 0)
                {
                    break;
                }
                by[i] = input[i];
            }
            // Allocating exactly i bytes keeps the terminator and the padding after it out of the
            // decoded text.
            var newby = new byte[i];
            Array.Copy(by, 0, newby, 0, newby.Length);
            // Cutting at a zero byte cannot split a UTF-8 character, because multibyte UTF-8
            // sequences never contain a zero byte.
            return Encoding.GetEncoding("utf-8").GetString(newby);
        }

        //HNCA路由调用
        public string mPluginRouter_Plu(byte[] szInJson)
        {
            int ret;
            byte[] outjson;
            // Same 10240-byte size that ValidString assumes for its scratch buffer.
            outjson = new byte[1024 * 10];
            // The helper reads the request as a C string, so a trailing zero byte ends it.
            Array.Resize(ref szInJson, szInJson.Length + 1);
            // Array.Resize replaces only this parameter's reference with a copy one byte longer
            // whose new last byte is zero. The caller's array keeps its length; a 20-byte request
            // is sent as 21 bytes.
            ret = module_main(szInJson, outjson);
            // A nonzero return is reported as an empty string rather than an error. The length
            // test decodes the whole buffer including trailing zero bytes, which count as
            // characters, so on a 10 KB buffer it never holds.
            if (ret != 0 || System.Text.Encoding.UTF8.GetString(outjson).Length <= 3)
            {
                // Callers never see this empty string directly: GetIntValue turns it into 0,
                // GetStringValue into "", and SOF_EnumDevice into an empty list.
                return "";
            }
            else
            {
                // ValidString drops everything from the first zero byte on.
                return ValidString(outjson);
            }
            
        }

        //按TAG解析，返回整数
        public int GetIntValue(string strInJSON,string strTag)
        {
            //strTag，如rtn
            string name;
            // Walks tokens at any depth and stops at the first one whose value, as text, equals
            // strTag. That token is usually a property name, but a string value equal to the tag
            // also matches. Start and end tokens have a null Value, which converts to "" and so
            // never matches a non-empty tag.
            JsonTextReader reader = new JsonTextReader(new StringReader(strInJSON));
            while (reader.Read())
            {
                name = Convert.ToString(reader.Value);

                if (name == strTag)
                {
                    // Reads the token after the match. For {"rtn":5} this returns 5, and a string
                    // "5" is also parsed to 5. A JSON null makes the cast throw
                    // InvalidOperationException, and non-numeric text makes ReadAsInt32 throw.
                    return (int)reader.ReadAsInt32();
                }
                else { continue; }
            }
            // A reply with no such tag yields 0, which callers cannot tell apart from a returned 0.
            // An empty string from the router lands here too.
            return 0;
        }

        //按TAG解析，返回字符串
        public string GetStringValue(string strInJSON, string strTag)
        {
            //strTag，如rtn
            string name;
            // Matches the first token whose value equals strTag, the same way GetIntValue does.
            JsonReader reader = new JsonTextReader(new StringReader(strInJSON));
            while (reader.Read())
            {

                name = Convert.ToString(reader.Value);
                if (name == strTag)
                {
                    // Returns the token after the match, with numbers given as their text. A JSON
                    // null comes back as null, not "".
                    return reader.ReadAsString();
                }
                else { continue; }
            }
            // A missing tag and a failed router call both end here as "".
            return "";
        }

        //装载动态库
        public int SOF_LoadLibrary()
        {
            // Sends native library file names for Windows, Linux and macOS in one request and
            // returns the reply's rtn value.
            StringWriter ss = new StringWriter();
            JsonWriter writer = new JsonTextWriter(ss);
            writer.WriteStartObject();
            writer.WritePropertyName("function");
            writer.WriteValue("SOF_LoadLibrary");
            writer.WritePropertyName("winDllName");
            writer.WriteValue("mtoken_gm3000_britetor.dll");
            writer.WritePropertyName("linuxSOName");
            writer.WriteValue("libgm3000.1.0.so");
            writer.WritePropertyName("macDylibName");
            writer.WriteValue("libgm3000.1.0.dylib");
            writer.WriteEndObject();
            writer.Flush();
            jsonText = ss.GetStringBuilder().ToString();
            // The bytes carry no terminator here; mPluginRouter_Plu appends one.
            return GetIntValue(mPluginRouter_Plu(System.Text.Encoding.UTF8.GetBytes(jsonText)), "rtn");
            
        }

        //枚举所有硬件设备
        public List<string> SOF_EnumDevice()
        {
            StringWriter ss = new StringWriter();
            JsonWriter writer = new JsonTextWriter(ss);
            writer.WriteStartObject();
            writer.WritePropertyName("function");
            writer.WriteValue("SOF_EnumDevice");
            writer.WriteEndObject();
            writer.Flush();
            jsonText = ss.GetStringBuilder().ToString();
            // Device names come back joined in the "array" field.
            string valueStr= GetStringValue(mPluginRouter_Plu(System.Text.Encoding.UTF8.GetBytes(jsonText)), "array");
            // Splitting on "||" with empty entries removed means "A||B||" gives A and B, and an
            // empty or missing field gives an empty list.
            string[] aStr = valueStr.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
            List<string> strArray = new List<string>();
            // Copies the entries in their reply order.
            foreach (string str in aStr)
            {
                // 将字符串写入List<string>集合
                strArray.Add(str);
            }
            return strArray;
        }

        //获取硬件设备实例
        public int SOF_GetDeviceInstance(string DeviceName, string ApplicationName)
        {
            StringWriter ss = new StringWriter();
            JsonWriter writer = new JsonTextWriter(ss);
            writer.WriteStartObject();
            writer.WritePropertyName("function");
            writer.WriteValue("SOF_GetDeviceInstance");
            writer.WritePropertyName("deviceName");
            writer.WriteValue(DeviceName);
            writer.WritePropertyName("applicationName");
            writer.WriteValue(ApplicationName);
            writer.WriteEndObject();
            writer.Flush();
            jsonText = ss.GetStringBuilder().ToString();
            return GetIntValue(mPluginRouter_Plu(System.Text.Encoding.UTF8.GetBytes(jsonText)), "rtn");
            
        }

        //获取硬件UserList
        public List<string> SOF_GetUserList(string DeviceName)
        {
            StringWriter ss = new StringWriter();
            JsonWriter writer = new JsonTextWriter(ss);
            writer.WriteStartObject();
            writer.WritePropertyName("function");
            writer.WriteValue("SOF_GetUserList");
            writer.WritePropertyName("deviceName");
            writer.WriteValue(DeviceName);
            writer.WriteEndObject();
            writer.Flush();
            jsonText = ss.GetStringBuilder().ToString();
            string valueStr = GetStringValue(mPluginRouter_Plu(System.Text.Encoding.UTF8.GetBytes(jsonText)), "array");            
            // The separator has no regex metacharacters, so it matches literally and IgnoreCase
            // has no effect. Unlike SOF_EnumDevice, empty entries are kept: "u1&&&u2" gives u1 and
            // u2, but "" gives a list holding one empty string.
            string[] aStr = System.Text.RegularExpressions.Regex.Split(valueStr, "&&&", RegexOptions.IgnoreCase);
            List<string> strArray = new List<string>();
            foreach (string str in aStr)
            {
                // 将字符串写入List<string>集合
                strArray.Add(str);
            }
            return strArray;
        }

        //获取用户证书-----------------------
        public string SOF_ExportUserCert(string DeviceName,string containerName,int cerType)
        {
            StringWriter ss = new StringWriter();
            JsonWriter writer = new JsonTextWriter(ss);
            writer.WriteStartObject();
            writer.WritePropertyName("function");
            writer.WriteValue("SOF_ExportUserCert");
            writer.WritePropertyName("deviceName");
            writer.WriteValue(DeviceName);
            writer.WritePropertyName("containerName");
            writer.WriteValue(containerName);
            writer.WritePropertyName("keySpec");
            // The key type goes out as a JSON number under keySpec, not under the parameter's own
            // name.
            writer.WriteValue(cerType);
            writer.WriteEndObject();
            writer.Flush();
            jsonText = ss.GetStringBuilder().ToString();
            return GetStringValue(mPluginRouter_Plu(System.Text.Encoding.UTF8.GetBytes(jsonText)), "cert");
            
        }

        //设备登录
        public int SOF_Login(string PassWd)
        {
            // The PIN is sent as plain JSON text through the helper, and jsonText holds it until
            // the next request overwrites it.
            StringWriter ss = new StringWriter();
            JsonWriter writer = new JsonTextWriter(ss);
            writer.WriteStartObject();
            writer.WritePropertyName("function");
            writer.WriteValue("SOF_Login");
            writer.WritePropertyName("passWd");
            writer.WriteValue(PassWd);
            writer.WriteEndObject();
            writer.Flush();
            jsonText = ss.GetStringBuilder().ToString();
            // Returns rtn, which is 0 both when the reply says 0 and when the tag or the whole
            // reply is missing.
            return GetIntValue(mPluginRouter_Plu(System.Text.Encoding.UTF8.GetBytes(jsonText)), "rtn");
        }

        //取pin重试次数---------------------
        public int SOF_GetPinRetryCount()
        {
            StringWriter ss = new StringWriter();
            JsonWriter writer = new JsonTextWriter(ss);
            writer.WriteStartObject();
            writer.WritePropertyName("function");
            writer.WriteValue("SOF_GetPinRetryCount");
            writer.WriteEndObject();
            writer.Flush();
            jsonText = ss.GetStringBuilder().ToString();
            // Reads retryCount, so a failed call also reports 0 retries.
            return GetIntValue(mPluginRouter_Plu(System.Text.Encoding.UTF8.GetBytes(jsonText)), "retryCount");
        }

        //签名----------------------
        public string SOF_SignDataEx(string DeviceName, string ContainerName, int ulKeySpec, string InData, int InDataLen)
        {
            StringWriter ss = new StringWriter();
            JsonWriter writer = new JsonTextWriter(ss);
            writer.WriteStartObject();
            writer.WritePropertyName("function");
            writer.WriteValue("SOF_SignDataEx");
            writer.WritePropertyName("deviceName");
            writer.WriteValue(DeviceName);
            writer.WritePropertyName("containerName");
            writer.WriteValue(ContainerName);
            writer.WritePropertyName("keySpec");
            writer.WriteValue(ulKeySpec);
            writer.WritePropertyName("inData");
            // The data and its length are sent as given; nothing here checks that InDataLen
            // matches InData.
            writer.WriteValue(InData);
            writer.WritePropertyName("inDataLen");
            writer.WriteValue(InDataLen);
            writer.WriteEndObject();
            writer.Flush();
            jsonText = ss.GetStringBuilder().ToString();
            // Returns the "signed" field, or "" if the call failed or the field is absent.
            return GetStringValue(mPluginRouter_Plu(System.Text.Encoding.UTF8.GetBytes(jsonText)), "signed");
        }

        //验签
        public int SOF_VerifySignedDataEx(string DeviceName, string cert, int digestMethod, string inData, string signed)
        {
            StringWriter ss = new StringWriter();
            JsonWriter writer = new JsonTextWriter(ss);
            writer.WriteStartObject();
            writer.WritePropertyName("function");
            writer.WriteValue("SOF_VerifySignedDataEx");
            writer.WritePropertyName("deviceName");
            writer.WriteValue(DeviceName);
            // The certificate goes under base64EncodeCert and the signature under signedValue, so
            // the wire names differ from the parameter names.
            writer.WritePropertyName("base64EncodeCert");
            writer.WriteValue(cert);
            writer.WritePropertyName("digestMethod");
            writer.WriteValue(digestMethod);
            writer.WritePropertyName("inData");
            writer.WriteValue(inData);
            writer.WritePropertyName("signedValue");
            writer.WriteValue(signed);
            writer.WriteEndObject();
            writer.Flush();
            jsonText = ss.GetStringBuilder().ToString();
            return GetIntValue(mPluginRouter_Plu(System.Text.Encoding.UTF8.GetBytes(jsonText)), "rtn");
        }

        //设置摘要方法
        public int SOF_SetDigestMethod(string DeviceName, long DigestMethod)
        {
            StringWriter ss = new StringWriter();
            JsonWriter writer = new JsonTextWriter(ss);
            writer.WriteStartObject();
            writer.WritePropertyName("function");
            writer.WriteValue("SOF_SetDigestMethod");
            writer.WritePropertyName("deviceName");
            writer.WriteValue(DeviceName);
            writer.WritePropertyName("digestMethod");
            // DigestMethod is a long here but an int in SOF_VerifySignedDataEx. Both are written
            // as plain JSON integers under digestMethod.
            writer.WriteValue(DigestMethod);
            writer.WriteEndObject();
            writer.Flush();
            jsonText = ss.GetStringBuilder().ToString();
            return GetIntValue(mPluginRouter_Plu(System.Text.Encoding.UTF8.GetBytes(jsonText)), "rtn");
        }

        //设置 UserID
        public int SOF_SetUserID(string UserID)
        {
            StringWriter ss = new StringWriter();
            JsonWriter writer = new JsonTextWriter(ss);
            writer.WriteStartObject();
            writer.WritePropertyName("function");
            writer.WriteValue("SOF_SetUserID");
            writer.WritePropertyName("userID");
            writer.WriteValue(UserID);
            writer.WriteEndObject();
            writer.Flush();
            jsonText = ss.GetStringBuilder().ToString();
            // Returns rtn, with the same 0 for both success and missing reply as the other int
            // methods.
            return GetIntValue(mPluginRouter_Plu(System.Text.Encoding.UTF8.GetBytes(jsonText)), "rtn");
        }

        //取证书信息
        public string SOF_GetCertInfo(string base64EncodeCert, int type)
        {
            StringWriter ss = new StringWriter();
            JsonWriter writer = new JsonTextWriter(ss);
            writer.WriteStartObject();
            writer.WritePropertyName("function");
            writer.WriteValue("SOF_GetCertInfo");
            writer.WritePropertyName("base64EncodeCert");
            writer.WriteValue(base64EncodeCert);
            writer.WritePropertyName("type");
            // The type selector is sent as a number; the chosen detail comes back in the "info"
            // field.
            writer.WriteValue(type);
            writer.WriteEndObject();
            writer.Flush();
            jsonText = ss.GetStringBuilder().ToString();
            return GetStringValue(mPluginRouter_Plu(System.Text.Encoding.UTF8.GetBytes(jsonText)), "info");
        }

        //取最后的错误------------------------
        public int SOF_GetLastError()
        {
            StringWriter ss = new StringWriter();
            JsonWriter writer = new JsonTextWriter(ss);
            writer.WriteStartObject();
            writer.WritePropertyName("function");
            writer.WriteValue("SOF_GetLastError");
            writer.WriteEndObject();
            writer.Flush();
            jsonText = ss.GetStringBuilder().ToString();
            // Reads errorCode, which is 0 when the router call itself fails, so this method cannot
            // report its own failure.
            return GetIntValue(mPluginRouter_Plu(System.Text.Encoding.UTF8.GetBytes(jsonText)), "errorCode");
        }
    }
}
