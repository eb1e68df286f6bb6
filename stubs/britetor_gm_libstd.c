/* Stand-in for the vendor's helper library britetor_gm_libstd.dll and the SM2 USB token behind it;
 * it is not the driver. It keeps one token's state in this process, read from token.json (TOKEN_FILE,
 * set by the build), answers module_main's JSON requests and does SM2 with SM3 through OpenSSL. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <json-c/json.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/x509.h>

/* Error codes: GM/T 0020 SOR_ codes; the PIN and login ones are GM/T 0016 SAR_ codes. */
#define SOR_OK 0
#define SOR_NotSupportYetErr 0x0B000002
#define SOR_LoadProviderErr 0x0B000005
#define SOR_AlgoTypeErr 0x0B000007
#define SOR_NotInitializeErr 0x0B000011
#define SOR_ObjErr 0x0B000012
#define SOR_IndataLenErr 0x0B000200
#define SOR_IndataErr 0x0B000201
#define SOR_KeyNotFountErr 0x0B000309
#define SOR_CertNotFountErr 0x0B000310
#define SOR_APPNOTFOUNDErr 0x0B000404
#define SOR_CERTENCODEErr 0x0B000405
#define SOR_SIGNDATAErr 0x0B000409
#define SOR_VERIFYSIGNDATAErr 0x0B000410
#define SAR_PIN_INCORRECT 0x0A000024
#define SAR_PIN_LOCKED 0x0A000025
#define SAR_USER_NOT_LOGGED_IN 0x0A00002D

#define SGD_SM3 1
#define SGD_CERT_SERIAL 0x02
#define SGD_CERT_ISSUER 0x05
#define SGD_CERT_SUBJECT 0x07
#define SGD_CERT_SUBJECT_CN 0x31
#define OUT_SIZE (1024 * 10)

static json_object *token;  /* token.json, NULL until SOF_LoadLibrary succeeds */
static int opened, logged_in, retries, last_error;
static char user_id[256];

static const char *str(json_object *obj, const char *key)
{
    const char *s = json_object_get_string(json_object_object_get(obj, key));
    return s ? s : "";
}

static int num(json_object *obj, const char *key)
{
    return json_object_get_int(json_object_object_get(obj, key));
}

static json_object *container(const char *name)
{
    json_object *all = json_object_object_get(token, "containers");
    for (size_t i = 0; i < json_object_array_length(all); i++)
        if (!strcmp(str(json_object_array_get_idx(all, i), "name"), name))
            return json_object_array_get_idx(all, i);
    return NULL;
}

static X509 *token_cert(json_object *c)
{
    BIO *bio = BIO_new_mem_buf(str(c, "cert"), -1);
    X509 *cert = PEM_read_bio_X509(bio, NULL, NULL, NULL);
    BIO_free(bio);
    return cert;
}

static void base64(const unsigned char *in, int len, json_object *rep, const char *tag)
{
    char *b64 = malloc(4 * ((len + 2) / 3) + 1);
    EVP_EncodeBlock((unsigned char *)b64, in, len);
    json_object_object_add(rep, tag, json_object_new_string(b64));
    free(b64);
}

/* Decodes base64 into a new buffer; returns its length, or -1 when the text is not base64. */
static int unbase64(const char *s, unsigned char **out)
{
    int n = strlen(s), len;
    *out = malloc(n / 4 * 3 + 3);
    if ((len = EVP_DecodeBlock(*out, (const unsigned char *)s, n)) < 0)
        return -1;
    while (n > 0 && s[n - 1] == '=')
        n--, len--;
    return len;
}

static X509 *decode_cert(const char *b64)
{
    unsigned char *der;
    int len = unbase64(b64, &der);
    const unsigned char *p = der;
    X509 *cert = len > 0 ? d2i_X509(NULL, &p, len) : NULL;
    free(der);
    return cert;
}

/* SM2 with SM3 and the current user ID: signs into sig (setting *siglen) or verifies sig. */
static int sm2(EVP_PKEY *key, int sign, const char *data, size_t len, unsigned char *sig, size_t *siglen)
{
    EVP_MD_CTX *md = EVP_MD_CTX_new();
    EVP_PKEY_CTX *ctx;
    int ok = (sign ? EVP_DigestSignInit_ex(md, &ctx, "SM3", NULL, NULL, key, NULL)
                   : EVP_DigestVerifyInit_ex(md, &ctx, "SM3", NULL, NULL, key, NULL)) == 1
             && EVP_PKEY_CTX_set1_id(ctx, user_id, strlen(user_id)) == 1
             && (sign ? EVP_DigestSign(md, sig, siglen, (const unsigned char *)data, len)
                      : EVP_DigestVerify(md, sig, *siglen, (const unsigned char *)data, len)) == 1;
    EVP_MD_CTX_free(md);
    return ok;
}

static int cert_info(X509 *cert, int type, char *buf, int size)
{
    BIGNUM *serial;
    char *hex;
    buf[0] = 0;
    switch (type) {
    case SGD_CERT_SERIAL:
        serial = ASN1_INTEGER_to_BN(X509_get0_serialNumber(cert), NULL);
        hex = BN_bn2hex(serial);
        snprintf(buf, size, "%s", hex);
        OPENSSL_free(hex);
        BN_free(serial);
        return SOR_OK;
    case SGD_CERT_ISSUER:
        X509_NAME_oneline(X509_get_issuer_name(cert), buf, size);
        return SOR_OK;
    case SGD_CERT_SUBJECT:
        X509_NAME_oneline(X509_get_subject_name(cert), buf, size);
        return SOR_OK;
    case SGD_CERT_SUBJECT_CN:
        X509_NAME_get_text_by_NID(X509_get_subject_name(cert), NID_commonName, buf, size);
        return SOR_OK;
    }
    return SOR_NotSupportYetErr;
}

static int load_library(json_object *req, json_object *rep)
{
    json_object_put(token);
    token = json_object_from_file(TOKEN_FILE);
    opened = logged_in = 0;
    retries = num(token, "retryCount");
    strcpy(user_id, "1234567812345678");
    return token ? SOR_OK : SOR_LoadProviderErr;
}

static int enum_device(json_object *req, json_object *rep)
{
    json_object *devices = json_object_object_get(token, "devices");
    char list[4096] = "";
    for (size_t i = 0; i < json_object_array_length(devices); i++)
        snprintf(list + strlen(list), sizeof list - strlen(list), "%s%s", i ? "||" : "",
                 json_object_get_string(json_object_array_get_idx(devices, i)));
    json_object_object_add(rep, "array", json_object_new_string(list));
    return SOR_OK;
}

static int get_device_instance(json_object *req, json_object *rep)
{
    json_object *devices = json_object_object_get(token, "devices");
    if (strcmp(str(token, "applicationName"), str(req, "applicationName")))
        return SOR_APPNOTFOUNDErr;
    for (size_t i = 0; i < json_object_array_length(devices); i++)
        if (!strcmp(json_object_get_string(json_object_array_get_idx(devices, i)), str(req, "deviceName")))
            return opened = 1, SOR_OK;
    return SOR_APPNOTFOUNDErr;
}

static int get_user_list(json_object *req, json_object *rep)
{
    json_object *all = json_object_object_get(token, "containers");
    char list[4096] = "", cn[256];
    for (size_t i = 0; i < json_object_array_length(all); i++) {
        X509 *cert = token_cert(json_object_array_get_idx(all, i));
        cert_info(cert, SGD_CERT_SUBJECT_CN, cn, sizeof cn);
        X509_free(cert);
        snprintf(list + strlen(list), sizeof list - strlen(list), "%s%s||%s", i ? "&&&" : "", cn,
                 str(json_object_array_get_idx(all, i), "name"));
    }
    json_object_object_add(rep, "array", json_object_new_string(list));
    return SOR_OK;
}

static int export_user_cert(json_object *req, json_object *rep)
{
    json_object *c = container(str(req, "containerName"));
    unsigned char *der = NULL;
    X509 *cert;
    if (!c || num(req, "keySpec") != 1)
        return SOR_CertNotFountErr;
    cert = token_cert(c);
    base64(der, i2d_X509(cert, &der), rep, "cert");
    OPENSSL_free(der);
    X509_free(cert);
    return SOR_OK;
}

static int login(json_object *req, json_object *rep)
{
    if (!opened)
        return SOR_ObjErr;
    if (retries <= 0)
        return SAR_PIN_LOCKED;
    if (strcmp(str(req, "passWd"), str(token, "pin")))
        return retries--, SAR_PIN_INCORRECT;
    logged_in = 1;
    retries = num(token, "retryCount");
    return SOR_OK;
}

static int get_pin_retry_count(json_object *req, json_object *rep)
{
    json_object_object_add(rep, "retryCount", json_object_new_int(retries));
    return SOR_OK;
}

static int sign_data(json_object *req, json_object *rep)
{
    json_object *c = container(str(req, "containerName"));
    const char *data = str(req, "inData");
    int len = num(req, "inDataLen"), ok;
    unsigned char sig[256];
    size_t siglen = sizeof sig;
    BIO *bio;
    EVP_PKEY *key;
    if (!logged_in)
        return SAR_USER_NOT_LOGGED_IN;
    if (!c)
        return SOR_KeyNotFountErr;
    if (len < 0 || len > (int)strlen(data))
        return SOR_IndataLenErr;
    bio = BIO_new_mem_buf(str(c, "key"), -1);
    key = PEM_read_bio_PrivateKey(bio, NULL, NULL, NULL);
    BIO_free(bio);
    ok = key && sm2(key, 1, data, len, sig, &siglen);
    EVP_PKEY_free(key);
    if (!ok)
        return SOR_SIGNDATAErr;
    base64(sig, siglen, rep, "signed");
    return SOR_OK;
}

static int verify_signed_data(json_object *req, json_object *rep)
{
    X509 *cert = decode_cert(str(req, "base64EncodeCert"));
    const char *data = str(req, "inData");
    unsigned char *sig;
    int len = unbase64(str(req, "signedValue"), &sig), rtn = SOR_OK;
    size_t siglen = len;
    if (num(req, "digestMethod") != SGD_SM3)
        rtn = SOR_AlgoTypeErr;
    else if (!cert)
        rtn = SOR_CERTENCODEErr;
    else if (len <= 0 || !sm2(X509_get0_pubkey(cert), 0, data, strlen(data), sig, &siglen))
        rtn = SOR_VERIFYSIGNDATAErr;
    free(sig);
    X509_free(cert);
    return rtn;
}

static int set_digest_method(json_object *req, json_object *rep)
{
    return num(req, "digestMethod") == SGD_SM3 ? SOR_OK : SOR_AlgoTypeErr;
}

static int set_user_id(json_object *req, json_object *rep)
{
    snprintf(user_id, sizeof user_id, "%s", str(req, "userID"));
    return SOR_OK;
}

static int get_cert_info(json_object *req, json_object *rep)
{
    X509 *cert = decode_cert(str(req, "base64EncodeCert"));
    char info[1024];
    int rtn = cert ? cert_info(cert, num(req, "type"), info, sizeof info) : SOR_CERTENCODEErr;
    if (rtn == SOR_OK)
        json_object_object_add(rep, "info", json_object_new_string(info));
    X509_free(cert);
    return rtn;
}

static int get_last_error(json_object *req, json_object *rep)
{
    json_object_object_add(rep, "errorCode", json_object_new_int(last_error));
    return SOR_OK;
}

static const struct {
    const char *name;
    int (*call)(json_object *req, json_object *rep);
} calls[] = {
    {"SOF_LoadLibrary", load_library}, {"SOF_EnumDevice", enum_device},
    {"SOF_GetDeviceInstance", get_device_instance}, {"SOF_GetUserList", get_user_list},
    {"SOF_ExportUserCert", export_user_cert}, {"SOF_Login", login},
    {"SOF_GetPinRetryCount", get_pin_retry_count}, {"SOF_SignDataEx", sign_data},
    {"SOF_VerifySignedDataEx", verify_signed_data}, {"SOF_SetDigestMethod", set_digest_method},
    {"SOF_SetUserID", set_user_id}, {"SOF_GetCertInfo", get_cert_info},
    {"SOF_GetLastError", get_last_error},
};

/* in: one JSON object as a NUL-terminated string.
 * out: the caller's 10 KB buffer, which gets the JSON reply. Returns 0 when a reply was written. */
int module_main(char *in, char *out)
{
    json_object *req = json_tokener_parse(in), *rep = json_object_new_object();
    const char *function;
    int rtn;
    function = str(req, "function");
    rtn = req ? SOR_NotSupportYetErr : SOR_IndataErr;
    for (size_t k = 0; k < sizeof calls / sizeof *calls; k++)
        if (!strcmp(function, calls[k].name))
            rtn = token || calls[k].call == load_library ? calls[k].call(req, rep) : SOR_NotInitializeErr;
    if (strcmp(function, "SOF_GetLastError"))
        last_error = rtn;
    json_object_object_add(rep, "rtn", json_object_new_int(rtn));
    snprintf(out, OUT_SIZE, "%s", json_object_to_json_string_ext(rep, JSON_C_TO_STRING_PLAIN));
    json_object_put(req);
    json_object_put(rep);
    return 0;
}
