/*
 * Stand-in for the native script engine libAnyCookerVMCore, which can't be had here: a small
 * MyLanguage (麦语言) interpreter of its own, written from CookerParser, FormulaEngine and the
 * AnyCooker* structs (021 src/Chart). It exports only the 21 vm_* functions CookerParser binds.
 *
 * - Source: statements end with ';' (the last may omit it). "NAME:expr[,ATTR...];" is an output
 *   (also with the full-width colon), "NAME:=expr;" a variable, a bare "expr;" an unnamed output.
 *   Drawing attributes after a top-level comma are names, accepted and skipped (FormulaOutputMetadata
 *   reads them). "//" line comments and {...} comments are skipped. Names are case-insensitive;
 *   bytes >= 0x80 are name characters, so names may be Chinese.
 * - Names: earlier statements, then parameters (ParamsJson in IndicatorParamModel's format, the
 *   "default" of each entry, "ALL" of a period map), then the base series OPEN/O HIGH/H LOW/L
 *   CLOSE/C VOL/V AMOUNT and OPI (持仓量), read from the execute request's columns by field id.
 *   A missing column reads as NaN.
 * - Operators: + - * /, unary minus, > < >= <= = == <> != and AND OR && || (1/0), parentheses.
 *   Division by zero and NaN operands give NaN.
 * - Functions: MA EMA SMA REF HHV LLV SUM COUNT STD AVEDEV ABS MAX MIN IF SAR; their period
 *   arguments must be numbers, parameters or arithmetic of them.
 * - Results: outputs in source order (FieldId = output index, which IndicatorLine only carries),
 *   values from the first non-NaN bar; the parse summary's MaxPeriod and warm-up are the largest
 *   period argument, RequiredFields the field ids the source names. No alert definitions, no JSON
 *   artifact, no trade/alert/future functions. Only ScriptLanguage 0 (Mai) is run.
 * A parse error leaves the result's code nonzero with a Chinese message and its 1-based line and
 * column (in characters) for vm_result_get_error.
 */
#include <math.h>
#include <setjmp.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define EXPORT __attribute__((visibility("default")))

enum { ST_OK, ST_INVALID_ARGUMENT, ST_OUT_OF_RANGE, ST_NOT_AVAILABLE };
enum { RC_OK, RC_PARSE_ERROR, RC_UNSUPPORTED_LANGUAGE };

/* The managed structs' layouts (C# sequential layout is C's natural alignment on x86_64). */
typedef struct {
    int32_t size, abi; uint64_t r0;
    int64_t max_memory, max_instructions, max_stack, max_series, max_series_count, max_wall_ms;
} limits_t;
typedef struct {
    int32_t size, abi; uint64_t r0, r1; limits_t limits; int32_t optimization, strategy_mode; char session_id[64];
} engine_options_t;
typedef struct {
    int32_t size, abi; uint64_t r[4];
    const char *script, *params, *style; int32_t language;
    const char *symbol, *market; int32_t period_real_id; uint64_t artifact_mask;
} parse_request_t;
/* The execute request starts as the parse request does; the fields after Bars are not read. */
typedef struct { parse_request_t head; const void *columns; int32_t num_columns, bars; } execute_request_t;
typedef struct { int32_t size, abi; uint64_t r0, r1; int64_t field_id; const double *data; int64_t count; } column_t;
typedef struct { int32_t code, line, column; char message[512]; } error_info_t;
typedef struct {
    int32_t size, abi; uint64_t r0; int32_t output_index;
    int64_t field_id, value_count, value_begin; int32_t flags; char name[64];
} output_info_t;
typedef struct {
    int32_t size, abi; uint64_t r0;
    int32_t max_period, min_period_count, warmup_bars, backtrack, extra_data, alert, trade, future;
} parse_info_t;
typedef struct { const void *items; int32_t count; } array_ref_t;
typedef struct {
    int32_t size, abi; uint64_t r0, r1; parse_info_t info;
    const int64_t *required; int32_t required_count;
    array_ref_t extra_kline, realtime, depend_functions, output_field_map, cross_periods, cross_securities;
} parse_summary_t;
typedef struct {
    int32_t size, abi; uint64_t r0, r1; double compile_ms, run_ms;
    int64_t row_count, processed_begin, processed_count;
    int32_t output_count, alert_events, trade_signals, order_intents, event_mode, reserved_flags;
    uint64_t artifact_mask; int64_t render_base, render_next; int32_t render_mode, render_bar_action;
    int64_t replaced_bar, previous_result; uint64_t reserved_v7;
} stats_t;
_Static_assert(sizeof(engine_options_t) == 160 && sizeof(parse_summary_t) == 184 && sizeof(stats_t) == 144 &&
               sizeof(output_info_t) == 120 && sizeof(column_t) == 48, "struct layout");

/* ---- program ---- */
enum { N_NUM, N_FIELD, N_VAR, N_NEG, N_BIN, N_CALL };
enum { OP_ADD, OP_SUB, OP_MUL, OP_DIV, OP_GT, OP_LT, OP_GE, OP_LE, OP_EQ, OP_NE, OP_AND, OP_OR };
enum { F_MA, F_EMA, F_SMA, F_REF, F_HHV, F_LLV, F_SUM, F_COUNT, F_STD, F_AVEDEV, F_ABS, F_MAX, F_MIN, F_IF, F_SAR };
static const struct { const char *name; int args, const_mask, period_arg; } FUNCS[] = {
    {"MA", 2, 2, 1}, {"EMA", 2, 2, 1}, {"SMA", 3, 6, 1}, {"REF", 2, 2, 1}, {"HHV", 2, 2, 1},
    {"LLV", 2, 2, 1}, {"SUM", 2, 2, 1}, {"COUNT", 2, 2, 1}, {"STD", 2, 2, 1}, {"AVEDEV", 2, 2, 1},
    {"ABS", 1, 0, -1}, {"MAX", 2, 0, -1}, {"MIN", 2, 0, -1}, {"IF", 3, 0, -1}, {"SAR", 3, 7, 0}};
enum { HIGH_ID = 20488, LOW_ID = 20489 };
static const struct { const char *name; int64_t id; } FIELDS[] = {
    {"OPEN", 20487}, {"O", 20487}, {"HIGH", HIGH_ID}, {"H", HIGH_ID}, {"LOW", LOW_ID}, {"L", LOW_ID},
    {"CLOSE", 20491}, {"C", 20491}, {"VOL", 20493}, {"V", 20493}, {"AMOUNT", 20499}, {"OPI", 65}};
#define COUNT_OF(a) ((int)(sizeof(a) / sizeof((a)[0])))

typedef struct node {
    int kind, op, index, is_const; /* index: function, statement or -1 */
    int64_t field;
    double value;                  /* a number, or the folded value of a constant */
    struct node *args[3], *chain;
} node_t;
typedef struct { char name[64]; int output; node_t *expr; } stmt_t;
typedef struct { char name[64]; double value; } param_t;

enum { T_END, T_NUM, T_ID, T_OP };
typedef struct { int kind, line, col, end_line, end_col; const char *text; int len; double num; char op[3]; } token_t;

typedef struct {
    const char *p, *line_start; /* lexer position */
    int line, ntoks, pos, nparams, nstmts, nfields, max_period, err_line, err_col;
    token_t *toks;
    param_t *params;
    stmt_t *stmts;
    node_t *nodes; /* every node, chained for freeing */
    int64_t fields[COUNT_OF(FIELDS)];
    jmp_buf fail;
    char err[512];
} prog_t;

typedef struct { char name[64]; double *values; int64_t begin, count; } output_t;
typedef struct {
    int code, err_line, err_col, noutputs, max_period, nfields;
    char err[512];
    output_t *outputs;
    int64_t fields[COUNT_OF(FIELDS)], rows;
} result_t;

static void *xcalloc(size_t n, size_t size)
{
    void *p = calloc(n ? n : 1, size);
    if (!p) abort(); /* out of memory: nothing sensible is left to report */
    return p;
}

static void copy_name(char *dst, const char *src, size_t len)
{
    /* At most 63 bytes, cut at a UTF-8 character boundary. */
    if (len > 63) { len = 63; while (len > 0 && ((unsigned char)src[len] & 0xC0) == 0x80) len--; }
    memcpy(dst, src, len);
    dst[len] = 0;
}

/* ---- parameters (IndicatorParamModel JSON) ---- */
static const char *jws(const char *s) { while (*s == ' ' || *s == '\t' || *s == '\r' || *s == '\n') s++; return s; }

static void put_utf8(char *out, size_t cap, size_t *n, unsigned cp)
{
    char b[3];
    int k = cp < 0x80 ? 1 : cp < 0x800 ? 2 : 3;
    if (k == 1) b[0] = (char)cp;
    else if (k == 2) { b[0] = (char)(0xC0 | cp >> 6); b[1] = (char)(0x80 | (cp & 0x3F)); }
    else { b[0] = (char)(0xE0 | cp >> 12); b[1] = (char)(0x80 | (cp >> 6 & 0x3F)); b[2] = (char)(0x80 | (cp & 0x3F)); }
    for (int i = 0; i < k; i++) if (out && *n + 1 < cap) out[(*n)++] = b[i];
}

/* Reads the string at s (on its '"') into out (may be NULL); returns the text after it. */
static const char *jstr(const char *s, char *out, size_t cap)
{
    size_t n = 0;
    for (s++; *s && *s != '"'; s++) {
        unsigned cp = (unsigned char)*s;
        if (*s == '\\' && s[1]) {
            cp = (unsigned char)*++s;
            if (cp == 'n' || cp == 't' || cp == 'r') cp = cp == 'n' ? '\n' : cp == 't' ? '\t' : '\r';
            if (cp == 'u') { /* \uXXXX, as System.Text.Json writes non-ASCII text */
                char hex[5] = {0};
                for (int i = 0; i < 4 && s[1]; i++) hex[i] = *++s;
                put_utf8(out, cap, &n, (unsigned)strtoul(hex, NULL, 16));
                continue;
            }
        }
        if (out && n + 1 < cap) out[n++] = (char)cp;
    }
    if (out) out[n] = 0;
    return *s ? s + 1 : s;
}

/* Skips one JSON value of any kind. */
static const char *jskip(const char *s)
{
    s = jws(s);
    if (*s == '"') return jstr(s, NULL, 0);
    if (*s == '{' || *s == '[') {
        int depth = 0;
        do {
            if (*s == '"') { s = jstr(s, NULL, 0); continue; }
            if (*s == '{' || *s == '[') depth++;
            else if (*s == '}' || *s == ']') depth--;
            s++;
        } while (depth > 0 && *s);
        return s;
    }
    while (*s && *s != ',' && *s != '}' && *s != ']') s++;
    return s;
}

/* Reads an array of {"param_name":..,"default":..} objects at s (on its '['). */
static const char *parse_param_array(prog_t *P, const char *s)
{
    for (s = jws(s + 1); *s && *s != ']'; s = jws(s)) {
        if (*s != '{') { const char *t = jskip(s); if (t == s) break; s = jws(t); if (*s == ',') s++; continue; }
        param_t p = {{0}, 0};
        for (s = jws(s + 1); *s && *s != '}'; s = jws(s)) {
            char key[32], text[64];
            if (*s != '"') { s++; continue; }
            s = jws(jstr(s, key, sizeof key));
            if (*s == ':') s = jws(s + 1);
            if (!strcasecmp(key, "param_name") && *s == '"') s = jstr(s, p.name, sizeof p.name);
            else if (!strcasecmp(key, "default") && *s == '"') { s = jstr(s, text, sizeof text); p.value = strtod(text, NULL); }
            else if (!strcasecmp(key, "default")) { char *end; p.value = strtod(s, &end); s = end > s ? end : jskip(s); }
            else s = jskip(s);
            s = jws(s);
            if (*s == ',') s++;
        }
        if (*s == '}') s++;
        const char *name = p.name;
        size_t len;
        while (*name == ' ' || *name == '\t') name++;
        for (len = strlen(name); len > 0 && (name[len - 1] == ' ' || name[len - 1] == '\t');) len--;
        if (len > 0) {
            P->params = realloc(P->params, (P->nparams + 1) * sizeof(param_t));
            if (!P->params) abort();
            copy_name(P->params[P->nparams].name, name, len);
            P->params[P->nparams++].value = p.value;
        }
        s = jws(s);
        if (*s == ',') s++;
    }
    return s;
}

static void parse_params(prog_t *P, const char *json)
{
    const char *s = jws(json ? json : "");
    if (*s == '[') { parse_param_array(P, s); return; }
    if (*s != '{') return;
    for (s = jws(s + 1); *s == '"'; s = jws(s)) {
        char key[32];
        s = jws(jstr(s, key, sizeof key));
        if (*s == ':') s = jws(s + 1);
        if (!strcmp(key, "ALL") && *s == '[') { parse_param_array(P, s); return; }
        s = jws(jskip(s));
        if (*s == ',') s++;
    }
}

/* ---- lexer ---- */
static int cols_between(const char *from, const char *to)
{
    int n = 0;
    for (; from < to; from++) if (((unsigned char)*from & 0xC0) != 0x80) n++;
    return n;
}

static void __attribute__((noreturn, format(printf, 4, 5))) fail_at(prog_t *P, int line, int col, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(P->err, sizeof P->err, fmt, ap);
    va_end(ap);
    P->err_line = line;
    P->err_col = col;
    longjmp(P->fail, 1);
}

static int is_fullwidth_colon(const char *p) { return (unsigned char)p[0] == 0xEF && (unsigned char)p[1] == 0xBC && (unsigned char)p[2] == 0x9A; }
static int is_name_byte(const char *p)
{
    unsigned char c = (unsigned char)*p;
    return c == '_' || (c >= '0' && c <= '9') || ((c | 0x20) >= 'a' && (c | 0x20) <= 'z') || (c >= 0x80 && !is_fullwidth_colon(p));
}

static void tokenize(prog_t *P)
{
    int cap = 64;
    P->toks = xcalloc(cap, sizeof(token_t));
    for (;;) {
        const char *p = P->p;
        if (*p == '\n') { P->line++; P->line_start = P->p = p + 1; continue; }
        if (*p == ' ' || *p == '\t' || *p == '\r') { P->p++; continue; }
        if (p[0] == '/' && p[1] == '/') { while (*P->p && *P->p != '\n') P->p++; continue; }
        if (*p == '{') {
            int line = P->line, col = cols_between(P->line_start, p) + 1;
            for (P->p++; *P->p != '}'; P->p++) {
                if (!*P->p) fail_at(P, line, col, "注释缺少结束的 }");
                if (*P->p == '\n') { P->line++; P->line_start = P->p + 1; }
            }
            P->p++;
            continue;
        }
        if (P->ntoks + 1 >= cap) { P->toks = realloc(P->toks, (cap *= 2) * sizeof(token_t)); if (!P->toks) abort(); }
        token_t *t = &P->toks[P->ntoks++];
        memset(t, 0, sizeof *t);
        t->line = P->line;
        t->col = cols_between(P->line_start, p) + 1;
        t->text = p;
        if (!*p) { t->kind = T_END; t->end_line = t->line; t->end_col = t->col; return; }
        if ((*p >= '0' && *p <= '9') || (*p == '.' && p[1] >= '0' && p[1] <= '9')) {
            char *end;
            t->kind = T_NUM;
            t->num = strtod(p, &end);
            P->p = end;
        } else if (is_name_byte(p)) {
            t->kind = T_ID;
            while (is_name_byte(P->p)) P->p++;
        } else {
            static const char *ops[] = {":=", ">=", "<=", "<>", "!=", "==", "&&", "||", ":", ";", ",", "(", ")", "+", "-", "*", "/", ">", "<", "="};
            t->kind = T_OP;
            if (is_fullwidth_colon(p)) { P->p += 3; strcpy(t->op, *P->p == '=' ? ":=" : ":"); P->p += *P->p == '='; }
            for (int i = 0; !t->op[0] && i < COUNT_OF(ops); i++)
                if (!strncmp(p, ops[i], strlen(ops[i]))) { strcpy(t->op, ops[i]); P->p += strlen(ops[i]); }
            if (!t->op[0]) fail_at(P, t->line, t->col, "无法识别的字符：%c", *p);
        }
        t->len = (int)(P->p - p);
        t->end_line = P->line;
        t->end_col = t->col + cols_between(p, P->p);
    }
}

/* ---- parser ---- */
static token_t *tok(prog_t *P) { return &P->toks[P->pos]; }
static int is_op(prog_t *P, const char *op) { return tok(P)->kind == T_OP && !strcmp(tok(P)->op, op); }
static int name_is(const token_t *t, const char *name) { return (int)strlen(name) == t->len && !strncasecmp(t->text, name, t->len); }
static int is_word(prog_t *P, const char *w) { return tok(P)->kind == T_ID && name_is(tok(P), w); }

static node_t *new_node(prog_t *P, int kind)
{
    node_t *n = xcalloc(1, sizeof *n);
    n->kind = kind;
    n->index = -1;
    n->chain = P->nodes;
    P->nodes = n;
    return n;
}

static double apply_op(int op, double a, double b)
{
    if (isnan(a) || isnan(b)) return NAN;
    switch (op) {
    case OP_ADD: return a + b;
    case OP_SUB: return a - b;
    case OP_MUL: return a * b;
    case OP_DIV: return b == 0 ? NAN : a / b;
    case OP_GT: return a > b;
    case OP_LT: return a < b;
    case OP_GE: return a >= b;
    case OP_LE: return a <= b;
    case OP_EQ: return a == b;
    case OP_NE: return a != b;
    case OP_AND: return a != 0 && b != 0;
    default: return a != 0 || b != 0;
    }
}

static node_t *constant(prog_t *P, double value)
{
    node_t *n = new_node(P, N_NUM);
    n->is_const = 1;
    n->value = value;
    return n;
}

static node_t *binary(prog_t *P, int op, node_t *a, node_t *b)
{
    node_t *n = new_node(P, N_BIN);
    n->op = op;
    n->args[0] = a;
    n->args[1] = b;
    n->is_const = a->is_const && b->is_const;
    if (n->is_const) n->value = apply_op(op, a->value, b->value);
    return n;
}

static void fail_at_token(prog_t *P, const char *what)
{
    token_t *t = tok(P);
    if (t->kind == T_END) fail_at(P, t->line, t->col, "语句不完整，缺少%s", what);
    fail_at(P, t->line, t->col, "缺少%s，此处为：%.*s", what, t->len, t->text);
}

static void use_field(prog_t *P, int64_t id)
{
    for (int i = 0; i < P->nfields; i++) if (P->fields[i] == id) return;
    P->fields[P->nfields++] = id;
}

static node_t *parse_expr(prog_t *P);

static node_t *parse_call(prog_t *P, token_t *name, int fn)
{
    node_t *n = new_node(P, N_CALL);
    int nargs = 0;
    n->index = fn;
    for (P->pos++;;) { /* on '(' or ',' */
        P->pos++;
        if (is_op(P, ",") || is_op(P, ")") || tok(P)->kind == T_END)
            fail_at(P, tok(P)->line, tok(P)->col, "%s 缺少参数", FUNCS[fn].name);
        token_t *at = tok(P);
        node_t *arg = parse_expr(P);
        if (nargs < FUNCS[fn].args) n->args[nargs] = arg;
        if ((FUNCS[fn].const_mask >> nargs & 1) && !arg->is_const)
            fail_at(P, at->line, at->col, "%s 的第 %d 个参数须为数字或参数", FUNCS[fn].name, nargs + 1);
        if (nargs == FUNCS[fn].period_arg && isfinite(arg->value) && arg->value > P->max_period && arg->value < 1e6)
            P->max_period = (int)floor(arg->value);
        nargs++;
        if (is_op(P, ")")) break;
        if (!is_op(P, ",")) fail_at_token(P, "右括号");
    }
    P->pos++;
    if (nargs != FUNCS[fn].args)
        fail_at(P, name->line, name->col, "%s 需要 %d 个参数，这里有 %d 个", FUNCS[fn].name, FUNCS[fn].args, nargs);
    if (fn == F_SAR) { use_field(P, HIGH_ID); use_field(P, LOW_ID); }
    return n;
}

static node_t *parse_primary(prog_t *P)
{
    token_t *t = tok(P);
    if (is_op(P, "-") || is_op(P, "+")) {
        P->pos++;
        node_t *a = parse_primary(P);
        if (t->op[0] == '+') return a;
        node_t *n = new_node(P, N_NEG);
        n->args[0] = a;
        n->is_const = a->is_const;
        n->value = -a->value;
        return n;
    }
    if (t->kind == T_NUM) {
        P->pos++;
        return constant(P, t->num);
    }
    if (is_op(P, "(")) {
        P->pos++;
        node_t *n = parse_expr(P);
        if (!is_op(P, ")")) fail_at_token(P, "右括号");
        P->pos++;
        return n;
    }
    if (t->kind != T_ID || is_word(P, "AND") || is_word(P, "OR")) fail_at_token(P, "表达式");
    if (P->toks[P->pos + 1].kind == T_OP && !strcmp(P->toks[P->pos + 1].op, "(")) {
        for (int i = 0; i < COUNT_OF(FUNCS); i++) if (name_is(t, FUNCS[i].name)) return parse_call(P, t, i);
    } else {
        P->pos++;
        for (int i = P->nstmts - 1; i >= 0; i--) {
            if (!P->stmts[i].name[0] || !name_is(t, P->stmts[i].name)) continue;
            node_t *n = new_node(P, N_VAR);
            n->index = i;
            n->is_const = P->stmts[i].expr->is_const; /* a variable of numbers and parameters is one too */
            n->value = P->stmts[i].expr->value;
            return n;
        }
        for (int i = 0; i < P->nparams; i++) if (name_is(t, P->params[i].name)) return constant(P, P->params[i].value);
        for (int i = 0; i < COUNT_OF(FIELDS); i++) {
            if (!name_is(t, FIELDS[i].name)) continue;
            node_t *n = new_node(P, N_FIELD);
            n->field = FIELDS[i].id;
            use_field(P, n->field);
            return n;
        }
    }
    fail_at(P, t->line, t->col, "未知的函数或变量：%.*s", t->len, t->text);
}

/* Binary operators by level, lowest first: OR, AND, comparisons, + -, * /. */
static const struct { const char *op, *word; int code, level; } BINOPS[] = {
    {"||", "OR", OP_OR, 0}, {"&&", "AND", OP_AND, 1}, {">", NULL, OP_GT, 2}, {"<", NULL, OP_LT, 2},
    {">=", NULL, OP_GE, 2}, {"<=", NULL, OP_LE, 2}, {"=", NULL, OP_EQ, 2}, {"==", NULL, OP_EQ, 2},
    {"<>", NULL, OP_NE, 2}, {"!=", NULL, OP_NE, 2}, {"+", NULL, OP_ADD, 3}, {"-", NULL, OP_SUB, 3},
    {"*", NULL, OP_MUL, 4}, {"/", NULL, OP_DIV, 4}};

static node_t *parse_level(prog_t *P, int level)
{
    if (level > 4) return parse_primary(P);
    node_t *n = parse_level(P, level + 1);
    for (int i = 0; i < COUNT_OF(BINOPS); i++) {
        if (BINOPS[i].level != level || !(is_op(P, BINOPS[i].op) || (BINOPS[i].word && is_word(P, BINOPS[i].word)))) continue;
        P->pos++;
        n = binary(P, BINOPS[i].code, n, parse_level(P, level + 1));
        i = -1; /* look again for another operator of this level */
    }
    return n;
}

static node_t *parse_expr(prog_t *P) { return parse_level(P, 0); }

static void parse_program(prog_t *P)
{
    for (;;) {
        while (is_op(P, ";")) P->pos++;
        if (tok(P)->kind == T_END) return;
        if (is_op(P, ")")) fail_at(P, tok(P)->line, tok(P)->col, "多余的右括号");
        stmt_t s = {{0}, 1, NULL};
        token_t *t = tok(P), *next = t + 1;
        if (t->kind == T_ID && next->kind == T_OP && (!strcmp(next->op, ":") || !strcmp(next->op, ":="))) {
            copy_name(s.name, t->text, t->len);
            s.output = !strcmp(next->op, ":");
            P->pos += 2;
        }
        s.expr = parse_expr(P);
        while (is_op(P, ",")) { /* drawing attributes */
            P->pos++;
            if (tok(P)->kind != T_ID) fail_at_token(P, "绘图属性");
            P->pos++;
        }
        if (is_op(P, ")")) fail_at(P, tok(P)->line, tok(P)->col, "多余的右括号");
        if (!is_op(P, ";") && tok(P)->kind != T_END) {
            token_t *prev = tok(P) - 1;
            fail_at(P, prev->end_line, prev->end_col, "缺少分号，此处之后为：%.*s", tok(P)->len, tok(P)->text);
        }
        P->stmts = realloc(P->stmts, (P->nstmts + 1) * sizeof(stmt_t));
        if (!P->stmts) abort();
        P->stmts[P->nstmts++] = s;
    }
}

static void free_program(prog_t *P)
{
    while (P->nodes) { node_t *n = P->nodes; P->nodes = n->chain; free(n); }
    free(P->toks);
    free(P->params);
    free(P->stmts);
}

/* Parses the request's source into P and fills the result's error or summary; 1 when it parsed. */
static int compile(result_t *R, prog_t *P, const parse_request_t *req)
{
    memset(P, 0, sizeof *P);
    if (req->language != 0) {
        R->code = RC_UNSUPPORTED_LANGUAGE;
        snprintf(R->err, sizeof R->err, "只支持麦语言（Mai）脚本，不支持脚本语言 %d", req->language);
        return 0;
    }
    P->p = P->line_start = req->script ? req->script : "";
    P->line = 1;
    parse_params(P, req->params);
    if (setjmp(P->fail)) {
        R->code = RC_PARSE_ERROR;
        R->err_line = P->err_line;
        R->err_col = P->err_col;
        memcpy(R->err, P->err, sizeof R->err);
        free_program(P);
        return 0;
    }
    tokenize(P);
    parse_program(P);
    R->max_period = P->max_period;
    R->nfields = P->nfields;
    memcpy(R->fields, P->fields, sizeof R->fields);
    for (int i = 0; i < P->nstmts; i++) R->noutputs += P->stmts[i].output;
    R->outputs = xcalloc(R->noutputs, sizeof(output_t));
    for (int i = 0, k = 0; i < P->nstmts; i++)
        if (P->stmts[i].output) memcpy(R->outputs[k++].name, P->stmts[i].name, 64);
    return 1;
}

/* ---- evaluation ---- */
typedef struct { const prog_t *P; const column_t *columns; int ncolumns, bars; double **values; } run_t;

static int first_valid(const double *x, int n) { int i = 0; while (i < n && isnan(x[i])) i++; return i; }
static int to_period(double v) { return isfinite(v) && fabs(v) < 1e9 ? (int)floor(v) : -1; }

/* MA, SUM, STD, AVEDEV over the last N bars, once N bars from X's first valid bar are there. */
static void window_stat(int fn, const double *x, int n, int N, double *y)
{
    int f = first_valid(x, n);
    for (int i = 0; i < n; i++) {
        int lo = (fn == F_SUM && N == 0) ? f : i - N + 1;
        y[i] = NAN;
        if (N < 0 || (N == 0 && fn != F_SUM) || lo < f || i < f) continue;
        double sum = 0, acc = 0;
        int m = i - lo + 1;
        for (int k = lo; k <= i; k++) sum += x[k];
        double mean = sum / m;
        if (fn == F_SUM) { y[i] = sum; continue; }
        if (fn == F_MA) { y[i] = mean; continue; }
        for (int k = lo; k <= i; k++) acc += fn == F_STD ? (x[k] - mean) * (x[k] - mean) : fabs(x[k] - mean);
        y[i] = fn == F_STD ? (m > 1 ? sqrt(acc / (m - 1)) : NAN) : acc / m;
    }
}

/* HHV, LLV, COUNT over the last N bars (fewer at the start; N <= 0 = since the first bar). */
static void window_scan(int fn, const double *x, int n, int N, double *y)
{
    for (int i = 0; i < n; i++) {
        int lo = N <= 0 ? 0 : (i - N + 1 > 0 ? i - N + 1 : 0), count = 0;
        double best = NAN;
        for (int k = lo; k <= i; k++) {
            if (isnan(x[k])) continue;
            if (fn == F_COUNT) count += x[k] != 0;
            else if (isnan(best) || (fn == F_HHV ? x[k] > best : x[k] < best)) best = x[k];
        }
        y[i] = fn == F_COUNT ? count : best;
    }
}

/* Parabolic SAR: starts on bar N-1 from the N-bar range, acceleration step/100 up to max/100. */
static void sar(const double *h, const double *l, int n, int N, double step, double max, double *y)
{
    step /= 100;
    max /= 100;
    if (N < 1) N = 1;
    for (int i = 0; i < n; i++) y[i] = NAN;
    int s = N - 1;
    if (s >= n) return;
    double hh = h[0], ll = l[0];
    for (int k = 1; k <= s; k++) { hh = fmax(hh, h[k]); ll = fmin(ll, l[k]); }
    int up = h[s] + l[s] >= h[0] + l[0];
    double value = up ? ll : hh, ep = up ? hh : ll, af = step;
    y[s] = value;
    for (int i = s + 1; i < n; i++) {
        double next = value + af * (ep - value);
        int j = i >= 2 ? i - 2 : i - 1;
        if (up) {
            next = fmin(next, fmin(l[i - 1], l[j]));
            if (l[i] < next) { up = 0; next = ep; ep = l[i]; af = step; }
            else if (h[i] > ep) { ep = h[i]; af = fmin(af + step, max); }
        } else {
            next = fmax(next, fmax(h[i - 1], h[j]));
            if (h[i] > next) { up = 1; next = ep; ep = h[i]; af = step; }
            else if (l[i] < ep) { ep = l[i]; af = fmin(af + step, max); }
        }
        y[i] = value = next;
    }
}

static const double *column(const run_t *E, int64_t id, int *count)
{
    for (int c = 0; c < E->ncolumns; c++) {
        if (E->columns[c].field_id != id || !E->columns[c].data) continue;
        *count = E->columns[c].count < E->bars ? (int)E->columns[c].count : E->bars;
        return E->columns[c].data;
    }
    *count = 0;
    return NULL;
}

static double *eval(const run_t *E, const node_t *node)
{
    int n = E->bars, count;
    double *y = xcalloc(n, sizeof(double)), *a[3] = {NULL, NULL, NULL};
    if (node->is_const) {
        for (int i = 0; i < n; i++) y[i] = node->value;
        return y;
    }
    switch (node->kind) {
    case N_FIELD: {
        const double *data = column(E, node->field, &count);
        for (int i = 0; i < n; i++) y[i] = i < count ? data[i] : NAN;
        return y;
    }
    case N_VAR:
        memcpy(y, E->values[node->index], n * sizeof(double));
        return y;
    case N_NEG:
        a[0] = eval(E, node->args[0]);
        for (int i = 0; i < n; i++) y[i] = -a[0][i];
        break;
    case N_BIN:
        a[0] = eval(E, node->args[0]);
        a[1] = eval(E, node->args[1]);
        for (int i = 0; i < n; i++) y[i] = apply_op(node->op, a[0][i], a[1][i]);
        break;
    default: {
        int fn = node->index, N = FUNCS[fn].period_arg >= 0 ? to_period(node->args[FUNCS[fn].period_arg]->value) : 0;
        for (int k = 0; k < FUNCS[fn].args; k++) if (!(FUNCS[fn].const_mask >> k & 1)) a[k] = eval(E, node->args[k]);
        double *x = a[0];
        switch (fn) {
        case F_MA: case F_SUM: case F_STD: case F_AVEDEV: window_stat(fn, x, n, N, y); break;
        case F_HHV: case F_LLV: case F_COUNT: window_scan(fn, x, n, N, y); break;
        case F_EMA: case F_SMA: {
            double M = fn == F_SMA ? node->args[2]->value : 2, D = fn == F_SMA ? N : N + 1.0;
            int f = first_valid(x, n);
            for (int i = 0; i < n; i++)
                y[i] = i < f || N < 1 ? NAN : i == f ? x[i] : (M * x[i] + (D - M) * y[i - 1]) / D;
            break;
        }
        case F_REF:
            for (int i = 0; i < n; i++) y[i] = N >= 0 && i >= N ? x[i - N] : NAN;
            break;
        case F_ABS:
            for (int i = 0; i < n; i++) y[i] = fabs(x[i]);
            break;
        case F_MAX: case F_MIN:
            for (int i = 0; i < n; i++)
                y[i] = isnan(x[i]) || isnan(a[1][i]) ? NAN : fn == F_MAX ? fmax(x[i], a[1][i]) : fmin(x[i], a[1][i]);
            break;
        case F_IF:
            for (int i = 0; i < n; i++) y[i] = isnan(x[i]) ? NAN : x[i] != 0 ? a[1][i] : a[2][i];
            break;
        case F_SAR: {
            int hn, ln;
            const double *h = column(E, HIGH_ID, &hn), *l = column(E, LOW_ID, &ln);
            if (hn == n && ln == n) sar(h, l, n, N, node->args[1]->value, node->args[2]->value, y);
            else for (int i = 0; i < n; i++) y[i] = NAN;
            break;
        }
        }
    }
    }
    for (int k = 0; k < 3; k++) free(a[k]);
    return y;
}

static void run(result_t *R, const prog_t *P, const column_t *columns, int ncolumns, int bars)
{
    run_t E = {P, columns, ncolumns, bars, xcalloc(P->nstmts, sizeof(double *))};
    for (int i = 0; i < P->nstmts; i++) E.values[i] = eval(&E, P->stmts[i].expr);
    for (int i = 0, k = 0; i < P->nstmts; i++) {
        if (!P->stmts[i].output) { free(E.values[i]); continue; }
        output_t *o = &R->outputs[k++];
        o->values = E.values[i];
        o->begin = first_valid(o->values, bars);
        o->count = bars - o->begin;
        if (o->count == 0) o->begin = 0;
    }
    free(E.values);
    R->rows = bars;
}

/* ---- exports ---- */
EXPORT const char *vm_status_to_string(int status)
{
    static const char *names[] = {"OK", "InvalidArgument", "OutOfRange", "NotAvailable"};
    return status >= 0 && status < COUNT_OF(names) ? names[status] : "Unknown";
}

EXPORT int vm_get_api_version_major(void) { return 10; }
EXPORT int vm_get_api_version_minor(void) { return 5; }
EXPORT int vm_get_api_version_patch(void) { return 0; }

EXPORT void vm_init_engine_options(engine_options_t *options)
{
    if (!options) return;
    memset(options, 0, sizeof *options);
    options->size = sizeof *options;
    options->abi = 1;
    options->limits.size = sizeof options->limits;
    options->limits.abi = 1;
}

EXPORT int vm_engine_create(const engine_options_t *options, void **engine)
{
    if (!options || !engine) return ST_INVALID_ARGUMENT;
    *engine = xcalloc(1, sizeof *options); /* the engine keeps no state: runs are independent */
    return ST_OK;
}

EXPORT int vm_engine_destroy(void *engine)
{
    if (!engine) return ST_INVALID_ARGUMENT;
    free(engine);
    return ST_OK;
}

EXPORT int vm_parse(void *engine, const parse_request_t *request, result_t **result)
{
    if (!engine || !request || !result) return ST_INVALID_ARGUMENT;
    prog_t P;
    *result = xcalloc(1, sizeof(result_t));
    if (compile(*result, &P, request)) free_program(&P);
    return ST_OK;
}

EXPORT int vm_execute(void *engine, const execute_request_t *request, result_t **result)
{
    if (!engine || !request || !result || (request->num_columns > 0 && !request->columns)) return ST_INVALID_ARGUMENT;
    prog_t P;
    *result = xcalloc(1, sizeof(result_t));
    if (!compile(*result, &P, &request->head)) return ST_OK;
    run(*result, &P, request->columns, request->num_columns > 0 ? request->num_columns : 0, request->bars > 0 ? request->bars : 0);
    free_program(&P);
    return ST_OK;
}

EXPORT int vm_result_destroy(result_t *r)
{
    if (!r) return ST_INVALID_ARGUMENT;
    for (int i = 0; i < r->noutputs; i++) free(r->outputs[i].values);
    free(r->outputs);
    free(r);
    return ST_OK;
}

EXPORT int vm_result_get_code(const result_t *r, int *code)
{
    if (!r || !code) return ST_INVALID_ARGUMENT;
    *code = r->code;
    return ST_OK;
}

EXPORT int vm_result_get_error(const result_t *r, error_info_t *info)
{
    if (!r || !info) return ST_INVALID_ARGUMENT;
    info->code = r->code;
    info->line = r->err_line;
    info->column = r->err_col;
    memcpy(info->message, r->err, sizeof info->message);
    return ST_OK;
}

EXPORT int vm_result_get_stats(const result_t *r, stats_t *stats)
{
    if (!r || !stats) return ST_INVALID_ARGUMENT;
    memset(stats, 0, sizeof *stats);
    stats->size = sizeof *stats;
    stats->abi = 1;
    stats->row_count = stats->processed_count = r->rows;
    stats->output_count = r->noutputs;
    return ST_OK;
}

EXPORT int vm_result_get_parse_summary(const result_t *r, parse_summary_t *summary)
{
    if (!r || !summary) return ST_INVALID_ARGUMENT;
    if (r->code != RC_OK) return ST_NOT_AVAILABLE;
    memset(summary, 0, sizeof *summary);
    summary->size = sizeof *summary;
    summary->abi = 1;
    summary->info.size = sizeof summary->info;
    summary->info.abi = 1;
    summary->info.max_period = summary->info.warmup_bars = r->max_period;
    summary->required = r->fields;
    summary->required_count = r->nfields;
    return ST_OK;
}

/* No alert definitions: the count is 0 and there is nothing to read. */
EXPORT int vm_result_get_alert_definition_count(const result_t *r, int *count)
{
    if (!r || !count) return ST_INVALID_ARGUMENT;
    *count = 0;
    return ST_OK;
}

EXPORT int vm_result_read_alert_definitions(const result_t *r, int64_t start, int max_count, void *records, int *actual)
{
    if (!r || !actual) return ST_INVALID_ARGUMENT;
    *actual = 0;
    return start == 0 ? ST_OK : ST_OUT_OF_RANGE;
}

EXPORT int vm_result_get_alert_definition_source(const result_t *r, int index, char *buffer, int64_t length, int64_t *out_length)
{
    if (!r || !out_length) return ST_INVALID_ARGUMENT;
    *out_length = 0;
    return ST_OUT_OF_RANGE;
}

EXPORT int vm_result_get_output_count(const result_t *r, int *count)
{
    if (!r || !count) return ST_INVALID_ARGUMENT;
    *count = r->noutputs;
    return ST_OK;
}

EXPORT int vm_result_get_output_info(const result_t *r, int index, output_info_t *info)
{
    if (!r || !info) return ST_INVALID_ARGUMENT;
    if (index < 0 || index >= r->noutputs) return ST_OUT_OF_RANGE;
    memset(info, 0, sizeof *info);
    info->size = sizeof *info;
    info->abi = 1;
    info->output_index = index;
    info->field_id = index;
    info->value_begin = r->outputs[index].begin;
    info->value_count = r->outputs[index].count;
    memcpy(info->name, r->outputs[index].name, sizeof info->name);
    return ST_OK;
}

/* start counts from the output's first valid bar (ValueBegin). */
EXPORT int vm_result_read_output_values(const result_t *r, int index, int64_t start, int64_t max_count, double *values, int64_t length, int64_t *actual)
{
    if (!r || !actual || (!values && length > 0)) return ST_INVALID_ARGUMENT;
    if (index < 0 || index >= r->noutputs || start < 0) return ST_OUT_OF_RANGE;
    const output_t *o = &r->outputs[index];
    int64_t n = o->count - start;
    if (n > max_count) n = max_count;
    if (n > length) n = length;
    if (n < 0) n = 0;
    if (n > 0) memcpy(values, o->values + o->begin + start, n * sizeof(double));
    *actual = n;
    return ST_OK;
}

EXPORT int vm_result_get_json_artifact(const result_t *r, int kind, char *buffer, int64_t length, int64_t *out_length)
{
    if (!r || !out_length) return ST_INVALID_ARGUMENT;
    *out_length = 0;
    return ST_NOT_AVAILABLE;
}
