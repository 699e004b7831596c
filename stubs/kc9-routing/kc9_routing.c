/*
 * Stand-in for the native routing library libGalvaRia.Kc9Routing, which can't be had here.
 * Written from Kc9RoutingInterop and Kc9Router (013) and their callers; it exports what
 * Kc9RoutingInterop binds. Its setting, config/kc9-routing/kc9-routing.enc.json beside the
 * program, is plain JSON of the stand-in's own: {"authHost": "127.0.0.1:port"}.
 *
 * - k9_auth_material: the sign-in host from that setting; the app id, app secret and device key
 *   are product material, answered as missing (NULL, error 31).
 * - k9_trade_login_material (simulated-counter and condition-order licences) and
 *   k9_route_material (news token): always refused, error 31.
 * - k9_pack / k9_unpack: AES-128-CBC, random IV before the cipher text, PKCS#7 padding, Base64,
 *   for the contexts whose text stays on this machine (1 trade accounts, 2 encrypted log,
 *   5 account-analysis cache), each with a key this stand-in makes on first use and keeps in
 *   $HOME/.config/GalvaRia-kc9-routing-stand-in/aes-<context>.key. Contexts shared with a server
 *   (3 futures web data, 4 account-analysis upload) are refused with 41, others with 40.
 * - k9_hx64_enc: standard Base64 (the sign-in stand-in reads it so). The other Base64 variants,
 *   the watch-list query builders and the futures self-code value codec serve no job that can
 *   run here: refused, error 31.
 * Returned strings stay owned by the library (one buffer per export and thread).
 */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

enum { OK = 0, UNREADABLE = 1, BAD_FORMAT = 2, PATH_EMPTY = 10, NOT_FOUND = 31,
       BAD_CONTEXT = 40, NO_CONTEXT_KEY = 41, BAD_BASE64 = 42, BAD_BLOCKS = 43,
       BAD_PADDING = 44, INPUT_EMPTY = 45, CONTEXT_FAILED = 46 };

static char auth_host[256];

static const char *refuse(int *err, int code) { if (err) *err = code; return NULL; }

EXPORT int k9_open(const char *config_path)
{
    if (!config_path || !*config_path) return PATH_EMPTY;
    FILE *f = fopen(config_path, "rb");
    if (!f) return UNREADABLE;
    char text[4096];
    size_t n = fread(text, 1, sizeof text - 1, f);
    fclose(f);
    text[n] = 0;
    const char *p = strstr(text, "\"authHost\"");
    if (!p || !(p = strchr(p + 10, ':')) || !(p = strchr(p, '"'))) return BAD_FORMAT;
    const char *end = strchr(++p, '"');
    if (!end || end == p || (size_t)(end - p) >= sizeof auth_host) return BAD_FORMAT;
    memcpy(auth_host, p, end - p);
    auth_host[end - p] = 0;
    return OK;
}

EXPORT const char *k9_auth_material(int platform, int kind, int *err)
{
    (void)platform;
    if (kind == 1 && auth_host[0]) { *err = OK; return auth_host; }
    return refuse(err, NOT_FOUND);
}

EXPORT const char *k9_trade_login_material(int kind, int *err) { (void)kind; return refuse(err, NOT_FOUND); }
EXPORT const char *k9_route_material(int kind, int *err) { (void)kind; return refuse(err, NOT_FOUND); }

/* ---- Base64 (RFC 4648) ---- */

static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static char *base64_encode(const unsigned char *in, size_t len)
{
    char *out = malloc(4 * ((len + 2) / 3) + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < len; i += 3) {
        unsigned v = in[i] << 16 | (i + 1 < len ? in[i + 1] << 8 : 0) | (i + 2 < len ? in[i + 2] : 0);
        *o++ = B64[v >> 18 & 63];
        *o++ = B64[v >> 12 & 63];
        *o++ = i + 1 < len ? B64[v >> 6 & 63] : '=';
        *o++ = i + 2 < len ? B64[v & 63] : '=';
    }
    *o = 0;
    return out;
}

/* Returns the decoded length, or -1 when the text is not Base64. */
static long base64_decode(const char *in, unsigned char *out)
{
    size_t len = strlen(in);
    long n = 0;
    if (len % 4) return -1;
    for (size_t i = 0; i < len; i += 4) {
        unsigned v = 0;
        int pad = 0;
        for (int k = 0; k < 4; k++) {
            const char *c = in[i + k] ? strchr(B64, in[i + k]) : NULL;
            if (in[i + k] == '=' && i + 4 == len && k >= 2) { pad++; v <<= 6; continue; }
            if (!c || pad) return -1;
            v = v << 6 | (unsigned)(c - B64);
        }
        out[n++] = v >> 16;
        if (pad < 2) out[n++] = v >> 8 & 255;
        if (pad < 1) out[n++] = v & 255;
    }
    return n;
}

EXPORT const char *k9_hx64_enc(const unsigned char *in, int len, int *err)
{
    static __thread char *result;
    free(result);
    result = base64_encode(in, len > 0 ? (size_t)len : 0);
    if (!result) return refuse(err, CONTEXT_FAILED);
    *err = OK;
    return result;
}

EXPORT const char *k9_hx64_enc_s(const unsigned char *in, int len, int *err) { (void)in; (void)len; return refuse(err, NOT_FOUND); }
EXPORT const char *k9_hx64_dec(const char *in, int *err) { (void)in; return refuse(err, NOT_FOUND); }
EXPORT const char *k9_hx64_dec_s(const char *in, int *err) { (void)in; return refuse(err, NOT_FOUND); }
EXPORT const char *k9_selfstock_req(const unsigned char *in, int len, int *err) { (void)in; (void)len; return refuse(err, NOT_FOUND); }
EXPORT const char *k9_selfstock_resp(const char *in, int *err) { (void)in; return refuse(err, NOT_FOUND); }
EXPORT const char *k9_selfstock_qs_get(const char *account, const char *pword, int *err) { (void)account; (void)pword; return refuse(err, NOT_FOUND); }
EXPORT const char *k9_selfstock_qs_put(const char *account, const char *pword, const char *codes, const char *markets, int *err)
{ (void)account; (void)pword; (void)codes; (void)markets; return refuse(err, NOT_FOUND); }
EXPORT const char *k9_fsvalue_enc(const unsigned char *in, int len, int *err) { (void)in; (void)len; return refuse(err, NOT_FOUND); }
EXPORT const char *k9_fsvalue_dec(const char *in, int *err) { (void)in; return refuse(err, NOT_FOUND); }

/* ---- AES-128 (FIPS-197) ---- */

static unsigned char sbox[256], inv_sbox[256];

static unsigned char xtime(unsigned char x) { return (unsigned char)(x << 1 ^ (x >> 7) * 0x1b); }

static unsigned char gmul(unsigned char a, unsigned char b)
{
    unsigned char p = 0;
    for (; b; b >>= 1, a = xtime(a)) if (b & 1) p ^= a;
    return p;
}

static void make_sbox(void)
{
    for (int i = 0; i < 256; i++) {
        unsigned char inv = 0;
        for (int j = 1; i && j < 256; j++) if (gmul((unsigned char)i, (unsigned char)j) == 1) { inv = (unsigned char)j; break; }
        unsigned char s = inv;
        for (int r = 1; r < 5; r++) s ^= (unsigned char)(inv << r | inv >> (8 - r));
        sbox[i] = s ^ 0x63;
        inv_sbox[sbox[i]] = (unsigned char)i;
    }
}

static void expand_key(const unsigned char key[16], unsigned char rk[176])
{
    unsigned char rcon = 1;
    memcpy(rk, key, 16);
    for (int i = 16; i < 176; i += 4) {
        unsigned char t[4] = { rk[i - 4], rk[i - 3], rk[i - 2], rk[i - 1] };
        if (i % 16 == 0) {
            unsigned char t0 = t[0];
            t[0] = sbox[t[1]] ^ rcon; t[1] = sbox[t[2]]; t[2] = sbox[t[3]]; t[3] = sbox[t0];
            rcon = xtime(rcon);
        }
        for (int k = 0; k < 4; k++) rk[i + k] = rk[i - 16 + k] ^ t[k];
    }
}

static void mix(unsigned char *s, const unsigned char m[4])
{
    for (int c = 0; c < 4; c++) {
        unsigned char a[4] = { s[4 * c], s[4 * c + 1], s[4 * c + 2], s[4 * c + 3] };
        for (int r = 0; r < 4; r++)
            s[4 * c + r] = gmul(a[0], m[(4 - r) % 4]) ^ gmul(a[1], m[(5 - r) % 4]) ^ gmul(a[2], m[(6 - r) % 4]) ^ gmul(a[3], m[(7 - r) % 4]);
    }
}

/* Row r of the column-major state moves left by r (encrypt) or right by r (decrypt). */
static void shift_rows(unsigned char *s, int left)
{
    unsigned char t[16];
    for (int c = 0; c < 4; c++)
        for (int r = 0; r < 4; r++) t[4 * c + r] = s[4 * ((c + (left ? r : 4 - r)) % 4) + r];
    memcpy(s, t, 16);
}

static void encrypt_block(const unsigned char rk[176], unsigned char *s)
{
    static const unsigned char m[4] = { 2, 3, 1, 1 };
    for (int i = 0; i < 16; i++) s[i] ^= rk[i];
    for (int round = 1; round <= 10; round++) {
        for (int i = 0; i < 16; i++) s[i] = sbox[s[i]];
        shift_rows(s, 1);
        if (round < 10) mix(s, m);
        for (int i = 0; i < 16; i++) s[i] ^= rk[16 * round + i];
    }
}

static void decrypt_block(const unsigned char rk[176], unsigned char *s)
{
    static const unsigned char m[4] = { 14, 11, 13, 9 };
    for (int i = 0; i < 16; i++) s[i] ^= rk[160 + i];
    for (int round = 9; round >= 0; round--) {
        shift_rows(s, 0);
        for (int i = 0; i < 16; i++) s[i] = inv_sbox[s[i]];
        for (int i = 0; i < 16; i++) s[i] ^= rk[16 * round + i];
        if (round > 0) mix(s, m);
    }
}

static int read_random(unsigned char *buf, size_t len)
{
    int fd = open("/dev/urandom", O_RDONLY);
    if (fd < 0) return 0;
    ssize_t n = read(fd, buf, len);
    close(fd);
    return n == (ssize_t)len;
}

/* Loads the context's key, making it on first use. Returns an error code, OK on success. */
static int context_key(int context, unsigned char rk[176])
{
    if (context == 3 || context == 4) return NO_CONTEXT_KEY;
    if (context != 1 && context != 2 && context != 5) return BAD_CONTEXT;
    if (!sbox[0]) make_sbox();
    const char *home = getenv("HOME");
    char dir[1024], path[1100];
    unsigned char key[16];
    if (!home || snprintf(dir, sizeof dir, "%s/.config/GalvaRia-kc9-routing-stand-in", home) >= (int)sizeof dir) return CONTEXT_FAILED;
    snprintf(path, sizeof path, "%s/aes-%d.key", dir, context);
    FILE *f = fopen(path, "rb");
    if (f) {
        size_t n = fread(key, 1, 16, f);
        fclose(f);
        if (n != 16) return CONTEXT_FAILED;
    } else {
        char parent[1100];
        snprintf(parent, sizeof parent, "%s/.config", home);
        mkdir(parent, 0700);
        if ((mkdir(dir, 0700) && errno != EEXIST) || !read_random(key, 16)) return CONTEXT_FAILED;
        int fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd < 0 || write(fd, key, 16) != 16) { if (fd >= 0) close(fd); return CONTEXT_FAILED; }
        close(fd);
    }
    expand_key(key, rk);
    return OK;
}

EXPORT const char *k9_pack(int context, const char *plain, int *err)
{
    static __thread char *result;
    unsigned char rk[176];
    int code = context_key(context, rk);
    if (code != OK) return refuse(err, code);
    size_t len = plain ? strlen(plain) : 0;
    if (len == 0) return refuse(err, INPUT_EMPTY);
    size_t padded = (len / 16 + 1) * 16;
    unsigned char *buf = malloc(16 + padded);
    if (!buf || !read_random(buf, 16)) { free(buf); return refuse(err, CONTEXT_FAILED); }
    memcpy(buf + 16, plain, len);
    memset(buf + 16 + len, (int)(padded - len), padded - len);
    for (size_t i = 16; i < 16 + padded; i += 16) {
        for (int k = 0; k < 16; k++) buf[i + k] ^= buf[i - 16 + k];
        encrypt_block(rk, buf + i);
    }
    free(result);
    result = base64_encode(buf, 16 + padded);
    free(buf);
    if (!result) return refuse(err, CONTEXT_FAILED);
    *err = OK;
    return result;
}

EXPORT const char *k9_unpack(int context, const char *cipher, int *err)
{
    static __thread char *result;
    unsigned char rk[176];
    int code = context_key(context, rk);
    if (code != OK) return refuse(err, code);
    if (!cipher || !*cipher) return refuse(err, INPUT_EMPTY);
    unsigned char *buf = malloc(strlen(cipher) / 4 * 3 + 1);
    if (!buf) return refuse(err, CONTEXT_FAILED);
    long n = base64_decode(cipher, buf);
    if (n < 0) { free(buf); return refuse(err, BAD_BASE64); }
    if (n < 32 || n % 16) { free(buf); return refuse(err, BAD_BLOCKS); }
    for (long i = n - 16; i >= 16; i -= 16) {
        decrypt_block(rk, buf + i);
        for (int k = 0; k < 16; k++) buf[i + k] ^= buf[i - 16 + k];
    }
    int pad = buf[n - 1];
    for (int k = 1; k <= pad && pad <= 16; k++) if (buf[n - k] != pad) pad = 0;
    if (pad < 1 || pad > 16) { free(buf); return refuse(err, BAD_PADDING); }
    free(result);
    result = malloc(n - 16 - pad + 1);
    if (result) { memcpy(result, buf + 16, n - 16 - pad); result[n - 16 - pad] = 0; }
    free(buf);
    if (!result) return refuse(err, CONTEXT_FAILED);
    *err = OK;
    return result;
}
