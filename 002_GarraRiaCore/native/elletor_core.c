/* elletor_core: bill, discount, tip, split, suggested-cash and password maths for GarraRia.Core.
 * Protocol in elletor_core.h. Money is held exactly as scaled 128-bit integers (value = m / 10^s)
 * and every result as whole cents, rounded half away from zero; no binary floating point. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include "elletor_core.h"
#ifdef _WIN32
#include <windows.h>
#include <bcrypt.h>
#endif

__extension__ typedef __int128 i128;
__extension__ typedef unsigned __int128 u128;

#define MAXN 1000                 /* most taxes, amounts or parts one call takes */
#define ITERATIONS 20000u         /* PBKDF2 rounds of a new hash: a verify takes a few ms */
#define MAX_ITERATIONS 1000000ul  /* most rounds a stored hash may ask for */
#define PREFIX "pbkdf2-sha256$"

/* ------------------------------------------------------------ output */

typedef struct { char *buf; int cap, len; } Out;

static void put(Out *o, char c) { if (o->buf && o->len < o->cap) o->buf[o->len] = c; o->len++; }
static void puts_(Out *o, const char *s) { while (*s) put(o, *s++); }
static int finish(Out *o)
{
    put(o, 0);
    if (o->len > o->cap && o->buf && o->cap > 0) o->buf[o->cap - 1] = 0;
    return o->len;
}

/* n / d, and n % d in *r, by long division: it spares the DLL libgcc's 128-bit division helpers,
 * which MinGW would otherwise import from a libgcc_s_seh-1.dll that Windows machines lack. */
static u128 udiv(u128 n, u128 d, u128 *r)
{
    u128 q = 0;
    int i;
    for (*r = 0, i = 127; i >= 0; i--)
        if ((*r = *r << 1 | (n >> i & 1)) >= d) { *r -= d; q |= (u128)1 << i; }
    return q;
}

static void put_digits(Out *o, u128 v, int min)   /* at least min digits */
{
    char t[48];
    int n = 0;
    u128 r;
    do { v = udiv(v, 10, &r); t[n++] = (char)('0' + (int)r); } while (v > 0 || n < min);
    while (n) put(o, t[--n]);
}

static void put_cents(Out *o, i128 c)             /* "-12.05" */
{
    u128 r, u = c < 0 ? -(u128)c : (u128)c;
    put(o, '"');
    if (c < 0) put(o, '-');
    put_digits(o, udiv(u, 100, &r), 1); put(o, '.'); put_digits(o, r, 2);
    put(o, '"');
}

/* ------------------------------------------------------------ JSON input */

static const char *ws(const char *p) { while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') p++; return p; }

/* End of the JSON value at p, or NULL when it is malformed. */
static const char *skip(const char *p, int depth)
{
    p = ws(p);
    if (depth > 32) return NULL;
    if (*p == '"')
    {
        for (p++; *p != '"'; p++)
            if (!*p || (*p == '\\' && !*++p)) return NULL;
        return p + 1;
    }
    if (*p == '{' || *p == '[')
    {
        char close = *p == '{' ? '}' : ']';
        if (*(p = ws(p + 1)) == close) return p + 1;
        for (;;)
        {
            if (close == '}')                      /* "key": */
            {
                if (!(p = skip(p, depth + 1)) || *(p = ws(p)) != ':') return NULL;
                p++;
            }
            if (!(p = skip(p, depth + 1))) return NULL;
            if (*(p = ws(p)) == close) return p + 1;
            if (*p++ != ',') return NULL;
        }
    }
    if (!*p || !strchr("-0123456789tfn", *p)) return NULL;
    while (*p && strchr("+-.0123456789eEtruefalsn", *p)) p++;
    return p;
}

/* The value of `key` in the object at p, or NULL. */
static const char *get(const char *p, const char *key)
{
    size_t n = strlen(key);
    if (*(p = ws(p)) != '{') return NULL;
    for (p = ws(p + 1); *p == '"'; )
    {
        const char *k = p + 1, *v = skip(p, 0);
        if (!v || *(v = ws(v)) != ':') return NULL;
        v = ws(v + 1);
        if (strncmp(k, key, n) == 0 && k[n] == '"') return v;
        if (!(p = skip(v, 0))) return NULL;
        if (*(p = ws(p)) == ',') p = ws(p + 1);
    }
    return NULL;
}

/* Fills it[] with the elements of the array at p (null = empty); -1 when not an array. */
static int items(const char *p, const char **it)
{
    int n = 0;
    if (!p) return -1;
    if (strncmp(p = ws(p), "null", 4) == 0) return 0;
    if (*p != '[') return -1;
    if (*(p = ws(p + 1)) == ']') return 0;
    for (;;)
    {
        if (n == MAXN) return -1;
        it[n++] = p;
        if (!(p = skip(p, 0))) return -1;
        if (*(p = ws(p)) == ']') return n;
        if (*p++ != ',') return -1;
        p = ws(p);
    }
}

static int flag(const char *p) { return p && strncmp(p, "true", 4) == 0; }

/* ------------------------------------------------------------ decimals */

typedef struct { i128 m; int s; } Dec;            /* m / 10^s */

/* Decimal text ("12.5", "-0.875"), quoted or bare; 0 when malformed. */
static int dec(const char *p, Dec *d)
{
    int quoted, neg, digits = 0, sig = 0, dot = 0;
    u128 q, r;
    if (!p) return 0;
    p = ws(p);
    p += quoted = *p == '"';
    neg = *p == '-';
    if (*p == '-' || *p == '+') p++;
    for (d->m = 0, d->s = 0; ; p++)
    {
        if (*p == '.' && !dot) dot = 1;
        else if (*p >= '0' && *p <= '9')
        {
            if ((d->m != 0 || *p != '0') && ++sig > 30) return 0;
            if ((d->s += dot) > 60) return 0;
            d->m = d->m * 10 + (*p - '0');
            digits++;
        }
        else break;
    }
    if (!digits || (quoted && *p != '"')) return 0;
    for (q = (u128)d->m; d->s > 0 && (q = udiv(q, 10, &r), r == 0); d->s--) d->m = (i128)q;
    if (neg) d->m = -d->m;
    return 1;
}

static i128 pow10_(int k) { i128 r = 1; while (k-- > 0) r *= 10; return r; }

/* n / d rounded half away from zero (d != 0). */
static i128 divr(i128 n, i128 d)
{
    u128 r, ad = d < 0 ? -(u128)d : (u128)d, q = udiv(n < 0 ? -(u128)n : (u128)n, ad, &r);
    if (r >= ad - r) q++;
    return (n < 0) != (d < 0) ? -(i128)q : (i128)q;
}

/* n / 10^k rounded half away from zero; k < 0 multiplies. */
static i128 shift(i128 n, int k)
{
    if (k <= 0) return n * pow10_(-k);
    return k > 38 ? 0 : divr(n, pow10_(k));
}

static i128 cents(Dec d) { return shift(d.m, d.s - 2); }

/* a x b / 100 in cents (b a percent); 0 on overflow. */
static int percent(Dec a, Dec b, i128 *c)
{
    i128 p;
    if (__builtin_mul_overflow(a.m, b.m, &p)) return 0;
    *c = shift(p, a.s + b.s);
    return 1;
}

/* ------------------------------------------------------------ money exports */

ELLETOR_API int elletor_abi_version(void) { return ELLETOR_ABI_VERSION; }

/* Discount clamped to [0, subtotal]; taxes on the net, a percentage one as a percent, one line
 * per tax in input order, tax = sum of the rounded lines; total = net + tax + tip. */
ELLETOR_API int elletor_bill(const char *in, char *out, int cap)
{
    Out o = { out, cap, 0 };
    Dec d, v;
    const char *tx[MAXN];
    i128 line[MAXN], sub, disc, net, tip, tax = 0;
    int n, i;
    if (!in || cap < 0 || (n = items(get(in, "taxes"), tx)) < 0) return ELLETOR_ERR_INPUT;
    if (!dec(get(in, "subtotal"), &d)) return ELLETOR_ERR_INPUT;
    sub = cents(d);
    if (!dec(get(in, "discount"), &d)) return ELLETOR_ERR_INPUT;
    disc = cents(d);
    if (disc > sub) disc = sub;
    if (disc < 0) disc = 0;
    if (!dec(get(in, "tip"), &d)) return ELLETOR_ERR_INPUT;
    tip = cents(d);
    net = sub - disc;
    d.m = net; d.s = 2;
    for (i = 0; i < n; i++)
    {
        if (!dec(get(tx[i], "value"), &v)) return ELLETOR_ERR_INPUT;
        if (!flag(get(tx[i], "is_percentage"))) line[i] = cents(v);
        else if (!percent(d, v, &line[i])) return ELLETOR_ERR_INPUT;
        tax += line[i];
    }
    puts_(&o, "{\"subtotal\":"); put_cents(&o, sub);
    puts_(&o, ",\"discount\":"); put_cents(&o, disc);
    puts_(&o, ",\"net_subtotal\":"); put_cents(&o, net);
    puts_(&o, ",\"tax\":"); put_cents(&o, tax);
    puts_(&o, ",\"tip\":"); put_cents(&o, tip);
    puts_(&o, ",\"total\":"); put_cents(&o, net + tax + tip);
    puts_(&o, ",\"tax_lines\":[");
    for (i = 0; i < n; i++)
    {
        puts_(&o, i ? ",{\"index\":" : "{\"index\":"); put_digits(&o, i, 1);
        puts_(&o, ",\"amount\":"); put_cents(&o, line[i]); put(&o, '}');
    }
    puts_(&o, "]}");
    return finish(&o);
}

/* A JSON string: subtotal x value / 100 (percent) or value, clamped to [0, subtotal]. */
ELLETOR_API int elletor_discount(const char *in, char *out, int cap)
{
    Out o = { out, cap, 0 };
    Dec sub, v;
    i128 c;
    if (!in || cap < 0 || !dec(get(in, "subtotal"), &sub) || !dec(get(in, "value"), &v)) return ELLETOR_ERR_INPUT;
    if (!flag(get(in, "is_percent"))) c = cents(v);
    else if (!percent(sub, v, &c)) return ELLETOR_ERR_INPUT;
    if (c > cents(sub)) c = cents(sub);
    if (c < 0) c = 0;
    put_cents(&o, c);
    return finish(&o);
}

/* A JSON string: amount_before_tip x percent / 100. */
ELLETOR_API int elletor_tip(const char *in, char *out, int cap)
{
    Out o = { out, cap, 0 };
    Dec a, p;
    i128 c;
    if (!in || cap < 0 || !dec(get(in, "amount_before_tip"), &a) || !dec(get(in, "percent"), &p) || !percent(a, p, &c))
        return ELLETOR_ERR_INPUT;
    put_cents(&o, c);
    return finish(&o);
}

/* The four smallest whole amounts above the total, ascending and distinct: the next multiple of
 * each unit of the 1-2-5 series (1, 2, 5, 10, 20, 50, ...) from a tenth of the total upwards. */
ELLETOR_API int elletor_suggested_cash(const char *in, char *out, int cap)
{
    static const int step[3] = { 1, 2, 5 };
    Out o = { out, cap, 0 };
    Dec d;
    i128 t, u, c, best[5];
    u128 r;
    int n = 0, k, i;
    if (!in || cap < 0 || !dec(in, &d)) return ELLETOR_ERR_INPUT;
    if ((t = cents(d)) < 0) t = 0;
    for (k = 0; k < 90; k++)
    {
        u = step[k % 3] * pow10_(k / 3 + 2);
        if (u * 10 < t) continue;
        if (n == 4 && u > best[3]) break;           /* every later amount is at least u */
        c = ((i128)udiv((u128)t, (u128)u, &r) + 1) * u;
        for (i = 0; i < n && best[i] != c; i++) { }
        if (i < n) continue;
        for (i = n; i > 0 && best[i - 1] > c; i--) best[i] = best[i - 1];
        best[i] = c;
        if (++n > 4) n = 4;
    }
    put(&o, '[');
    for (i = 0; i < n; i++)
    {
        if (i) put(&o, ',');
        put(&o, '"'); put_digits(&o, udiv((u128)best[i], 100, &r), 1); put(&o, '"');
    }
    put(&o, ']');
    return finish(&o);
}

/* `parts` strings adding up to the total; the leftover cents go one each to the first parts. */
ELLETOR_API int elletor_split_equally(const char *in, char *out, int cap)
{
    Out o = { out, cap, 0 };
    Dec d, p;
    i128 total;
    u128 base, rem;
    int n, i;
    if (!in || cap < 0 || !dec(get(in, "total"), &d) || !dec(get(in, "parts"), &p) || p.s != 0 || p.m < 1 || p.m > MAXN)
        return ELLETOR_ERR_INPUT;
    total = cents(d);
    n = (int)p.m;
    base = udiv(total < 0 ? -(u128)total : (u128)total, (u128)n, &rem);
    put(&o, '[');
    for (i = 0; i < n; i++)
    {
        if (i) put(&o, ',');
        put_cents(&o, (total < 0 ? -1 : 1) * (i128)(base + ((u128)i < rem)));
    }
    put(&o, ']');
    return finish(&o);
}

/* One share per amount: tax and tip in proportion to amount / total (the rounding remainder to the
 * last share), subtotal = amount - tax - tip; zeros when the total is 0. */
ELLETOR_API int elletor_split_shares(const char *in, char *out, int cap)
{
    Out o = { out, cap, 0 };
    Dec d;
    const char *it[MAXN];
    i128 total, tax, tip, a, x, y, sx = 0, sy = 0;
    int n, i;
    if (!in || cap < 0 || (n = items(get(in, "amounts"), it)) < 0) return ELLETOR_ERR_INPUT;
    if (!dec(get(in, "total"), &d)) return ELLETOR_ERR_INPUT;
    total = cents(d);
    if (!dec(get(in, "tax"), &d)) return ELLETOR_ERR_INPUT;
    tax = cents(d);
    if (!dec(get(in, "tip"), &d)) return ELLETOR_ERR_INPUT;
    tip = cents(d);
    put(&o, '[');
    for (i = 0; i < n; i++)
    {
        if (!dec(it[i], &d)) return ELLETOR_ERR_INPUT;
        a = cents(d);
        x = total == 0 ? 0 : i == n - 1 ? tax - sx : divr(tax * a, total);
        y = total == 0 ? 0 : i == n - 1 ? tip - sy : divr(tip * a, total);
        sx += x; sy += y;
        puts_(&o, i ? ",{\"amount\":" : "{\"amount\":"); put_cents(&o, a);
        puts_(&o, ",\"tax\":"); put_cents(&o, x);
        puts_(&o, ",\"tip\":"); put_cents(&o, y);
        puts_(&o, ",\"subtotal\":"); put_cents(&o, a - x - y); put(&o, '}');
    }
    put(&o, ']');
    return finish(&o);
}

/* ------------------------------------------------------------ SHA-256, PBKDF2-HMAC-SHA256 */

typedef struct { uint32_t h[8]; uint8_t b[64]; uint64_t n; } Sha;

static const uint32_t K[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2 };

#define ROR(x, r) ((x) >> (r) | (x) << (32 - (r)))

static void sha_block(Sha *c, const uint8_t *p)
{
    uint32_t w[64], a[8], t1, t2;
    int i;
    for (i = 0; i < 16; i++) w[i] = (uint32_t)p[4 * i] << 24 | (uint32_t)p[4 * i + 1] << 16 | (uint32_t)p[4 * i + 2] << 8 | p[4 * i + 3];
    for (; i < 64; i++)
        w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ w[i - 15] >> 3)
             + w[i - 7] + (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ w[i - 2] >> 10);
    memcpy(a, c->h, sizeof a);
    for (i = 0; i < 64; i++)
    {
        t1 = a[7] + (ROR(a[4], 6) ^ ROR(a[4], 11) ^ ROR(a[4], 25)) + ((a[4] & a[5]) ^ (~a[4] & a[6])) + K[i] + w[i];
        t2 = (ROR(a[0], 2) ^ ROR(a[0], 13) ^ ROR(a[0], 22)) + ((a[0] & a[1]) ^ (a[0] & a[2]) ^ (a[1] & a[2]));
        a[7] = a[6]; a[6] = a[5]; a[5] = a[4]; a[4] = a[3] + t1;
        a[3] = a[2]; a[2] = a[1]; a[1] = a[0]; a[0] = t1 + t2;
    }
    for (i = 0; i < 8; i++) c->h[i] += a[i];
}

static void sha_init(Sha *c)
{
    static const uint32_t iv[8] = { 0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19 };
    memcpy(c->h, iv, sizeof iv);
    c->n = 0;
}

static void sha_update(Sha *c, const uint8_t *p, size_t len)
{
    while (len--)
    {
        c->b[c->n++ % 64] = *p++;
        if (c->n % 64 == 0) sha_block(c, c->b);
    }
}

static void sha_final(Sha *c, uint8_t *out)
{
    uint64_t bits = c->n * 8;
    uint8_t z = 0x80;
    int i;
    sha_update(c, &z, 1);
    for (z = 0; c->n % 64 != 56; ) sha_update(c, &z, 1);
    for (i = 7; i >= 0; i--) { z = (uint8_t)(bits >> (8 * i)); sha_update(c, &z, 1); }
    for (i = 0; i < 32; i++) out[i] = (uint8_t)(c->h[i / 4] >> (24 - 8 * (i % 4)));
}

/* The first (and only) 32-byte block of PBKDF2-HMAC-SHA256. */
static void pbkdf2(const uint8_t *pwd, size_t len, const uint8_t *salt, size_t saltLen, unsigned long rounds, uint8_t *dk)
{
    Sha inner, outer, c;
    uint8_t key[64] = { 0 }, pad[64], u[32];
    unsigned long r;
    int i;
    if (len > 64) { sha_init(&c); sha_update(&c, pwd, len); sha_final(&c, key); }
    else if (len) memcpy(key, pwd, len);
    for (i = 0; i < 64; i++) pad[i] = key[i] ^ 0x36;
    sha_init(&inner); sha_update(&inner, pad, 64);
    for (i = 0; i < 64; i++) pad[i] = key[i] ^ 0x5c;
    sha_init(&outer); sha_update(&outer, pad, 64);
    c = inner; sha_update(&c, salt, saltLen); sha_update(&c, (const uint8_t *)"\0\0\0\1", 4); sha_final(&c, u);
    c = outer; sha_update(&c, u, 32); sha_final(&c, u);
    memcpy(dk, u, 32);
    for (r = 1; r < rounds; r++)
    {
        c = inner; sha_update(&c, u, 32); sha_final(&c, u);
        c = outer; sha_update(&c, u, 32); sha_final(&c, u);
        for (i = 0; i < 32; i++) dk[i] ^= u[i];
    }
}

static int random_bytes(uint8_t *p, size_t n)
{
#ifdef _WIN32
    return BCryptGenRandom(NULL, p, (ULONG)n, BCRYPT_USE_SYSTEM_PREFERRED_RNG) == 0;
#else
    FILE *f = fopen("/dev/urandom", "rb");
    size_t got = f ? fread(p, 1, n, f) : 0;
    if (f) fclose(f);
    return got == n;
#endif
}

static void put_hex(Out *o, const uint8_t *p, int n)
{
    while (n--) { put(o, "0123456789abcdef"[*p >> 4]); put(o, "0123456789abcdef"[*p++ & 15]); }
}

static int hexval(char c)
{
    return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
}

/* Hex pairs up to `end` into out; the byte count, or -1 when malformed or longer than max. */
static int unhex(const char *p, char end, uint8_t *out, int max)
{
    int n = 0, hi, lo;
    for (; *p != end; p += 2)
    {
        if (n == max || (hi = hexval(p[0])) < 0 || (lo = hexval(p[1])) < 0) return -1;
        out[n++] = (uint8_t)(hi << 4 | lo);
    }
    return n;
}

ELLETOR_API int elletor_password_hash(const unsigned char *pwd, int len, char *out, int cap)
{
    Out o = { out, cap, 0 };
    uint8_t salt[16], dk[32];
    if ((len > 0 && !pwd) || len < 0 || cap < 0) return ELLETOR_ERR_INPUT;
    if (!random_bytes(salt, sizeof salt)) return ELLETOR_ERR_INTERNAL;
    pbkdf2(pwd, (size_t)len, salt, sizeof salt, ITERATIONS, dk);
    puts_(&o, PREFIX); put_digits(&o, ITERATIONS, 1);
    put(&o, '$'); put_hex(&o, salt, sizeof salt);
    put(&o, '$'); put_hex(&o, dk, sizeof dk);
    return finish(&o);
}

ELLETOR_API int elletor_password_verify(const unsigned char *pwd, int len, const char *stored)
{
    uint8_t salt[64], want[32], got[32], diff = 0;
    unsigned long rounds = 0;
    int saltLen, i;
    const char *p = stored;
    if ((len > 0 && !pwd) || len < 0 || !p || strncmp(p, PREFIX, strlen(PREFIX)) != 0) return 0;
    for (p += strlen(PREFIX); *p >= '0' && *p <= '9' && rounds <= MAX_ITERATIONS; p++) rounds = rounds * 10 + (unsigned long)(*p - '0');
    if (rounds < 1 || rounds > MAX_ITERATIONS || *p++ != '$') return 0;
    if ((saltLen = unhex(p, '$', salt, sizeof salt)) <= 0) return 0;
    if (unhex(p + 2 * saltLen + 1, '\0', want, sizeof want) != (int)sizeof want) return 0;
    pbkdf2(pwd, (size_t)len, salt, (size_t)saltLen, rounds, got);
    for (i = 0; i < 32; i++) diff |= got[i] ^ want[i];
    return diff == 0;
}
