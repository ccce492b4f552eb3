/* elletor_core: the native calculation/security core of GarraRia.Core (Native/ElletorNative.cs).
 *
 * The JSON functions take NUL-terminated UTF-8 JSON in `in`, write NUL-terminated JSON to `out`
 * (never past `cap`) and return the bytes the result needs, NUL included; the caller retries once
 * with a buffer of that size. ELLETOR_ERR_INPUT (-2) = bad input, ELLETOR_ERR_INTERNAL (-3) = internal.
 * All money is decimal text ("12.5"); results are rounded to 2 places, half away from zero. */
#ifndef ELLETOR_CORE_H
#define ELLETOR_CORE_H

#ifdef _WIN32
#define ELLETOR_API __declspec(dllexport)
#else
#define ELLETOR_API __attribute__((visibility("default")))
#endif

#define ELLETOR_ABI_VERSION 1
#define ELLETOR_ERR_INPUT (-2)
#define ELLETOR_ERR_INTERNAL (-3)

ELLETOR_API int elletor_abi_version(void);
ELLETOR_API int elletor_bill(const char *in, char *out, int cap);
ELLETOR_API int elletor_discount(const char *in, char *out, int cap);
ELLETOR_API int elletor_tip(const char *in, char *out, int cap);
ELLETOR_API int elletor_suggested_cash(const char *in, char *out, int cap);
ELLETOR_API int elletor_split_equally(const char *in, char *out, int cap);
ELLETOR_API int elletor_split_shares(const char *in, char *out, int cap);
/* "pbkdf2-sha256$<iterations>$<salt hex>$<hash hex>", salted from the operating system. */
ELLETOR_API int elletor_password_hash(const unsigned char *pwd, int len, char *out, int cap);
/* 1 when pwd matches stored, 0 otherwise (also for an empty or malformed stored value). */
ELLETOR_API int elletor_password_verify(const unsigned char *pwd, int len, const char *stored);

#endif
