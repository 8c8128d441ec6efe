/*
 * Stand-in for the native LiteRT-LM library (libLiteRtLm.so), which is not available here.
 * It exports the litert_lm_* C calls Dramenex.LiteRt binds so that the binding's own code runs.
 * It holds no model: a "model file" is any readable file, a token is a whitespace-separated
 * word, and generation streams the words of the prompt (or of the current conversation
 * message's text) back one chunk per word, stopping at the session's output token limit.
 * Build: gcc -shared -fPIC -O2 -o libLiteRtLm.so litert_lm_stub.c
 */
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define STUB_MAX_CONTEXT 8192u

typedef void (*litert_lm_stream_callback)(void* data, void* chunk);

typedef struct { char* path; } loaded_file;
typedef struct { char* path; char* backend; int max_tokens; } engine_settings;
typedef struct { int max_tokens; } engine;
typedef struct { int max_output; bool apply_template; } session_config;
typedef struct { int max_output; volatile int cancelled; } session;
typedef struct { int type; char* data; size_t size; } input_data;
typedef struct { size_t count; } tokenize_result;
typedef struct { const char* text; const char* error; bool final; } stream_chunk;
typedef struct { int max_output; char* system; char* tools; char* messages; } conversation_config;
typedef struct { int max_output; char* system; char* messages; volatile int cancelled; } conversation;
typedef struct { int max_output; } optional_args;

static char* dup_or_null(const char* s) { return s ? strdup(s) : NULL; }

static size_t count_words(const char* text, size_t len) {
    size_t n = 0; bool in = false;
    for (size_t i = 0; i < len && text[i]; i++) {
        bool space = text[i] == ' ' || text[i] == '\n' || text[i] == '\t' || text[i] == '\r';
        if (!space && !in) n++;
        in = !space;
    }
    return n;
}

/* Streams the words of text (one chunk each, with the whitespace before it) and a final chunk. */
static void stream_words(const char* text, size_t len, int max_output, volatile int* cancelled,
                         bool as_json, litert_lm_stream_callback cb, void* data) {
    int emitted = 0; size_t i = 0;
    while (i < len && text[i]) {
        if (*cancelled) break;
        size_t start = i;
        while (i < len && text[i] && (text[i] == ' ' || text[i] == '\n' || text[i] == '\t' || text[i] == '\r')) i++;
        if (i >= len || !text[i]) break;
        while (i < len && text[i] && !(text[i] == ' ' || text[i] == '\n' || text[i] == '\t' || text[i] == '\r')) i++;
        if (emitted == max_output) {
            stream_chunk last = { NULL, "Max number of tokens reached", true };
            cb(data, &last);
            return;
        }
        size_t word_len = i - start;
        char* word = malloc(word_len * 2 + 64);
        if (as_json) {
            /* Escapes the few characters that would break a JSON string. */
            char* w = word + sprintf(word, "{\"role\":\"assistant\",\"content\":\"");
            for (size_t k = start; k < i; k++) {
                if (text[k] == '"' || text[k] == '\\') *w++ = '\\';
                *w++ = (text[k] == '\n' || text[k] == '\r' || text[k] == '\t') ? ' ' : text[k];
            }
            strcpy(w, "\"}");
        } else {
            memcpy(word, text + start, word_len); word[word_len] = '\0';
        }
        stream_chunk chunk = { word, NULL, false };
        cb(data, &chunk);
        free(word);
        emitted++;
    }
    stream_chunk fin = { NULL, NULL, true };
    cb(data, &fin);
}

void* litert_lm_loaded_file_create(const char* path) {
    FILE* f = path ? fopen(path, "rb") : NULL;
    if (!f) return NULL;
    fclose(f);
    loaded_file* lf = calloc(1, sizeof *lf); lf->path = strdup(path); return lf;
}
void litert_lm_loaded_file_delete(void* p) { loaded_file* lf = p; if (lf) { free(lf->path); free(lf); } }
int litert_lm_loaded_file_model_type(void* p) { (void)p; return 1; }
unsigned int litert_lm_loaded_file_max_context_tokens(void* p) { (void)p; return STUB_MAX_CONTEXT; }
bool litert_lm_loaded_file_is_dynamic_context(void* p) { (void)p; return false; }
bool litert_lm_loaded_file_supports_function_calling(void* p) { (void)p; return false; }

void* litert_lm_engine_settings_create(const char* model, const char* backend, const char* vision, const char* audio) {
    (void)vision; (void)audio;
    if (!model) return NULL;
    engine_settings* s = calloc(1, sizeof *s);
    s->path = strdup(model); s->backend = dup_or_null(backend); s->max_tokens = STUB_MAX_CONTEXT; return s;
}
void litert_lm_engine_settings_delete(void* p) { engine_settings* s = p; if (s) { free(s->path); free(s->backend); free(s); } }
void litert_lm_engine_settings_set_max_num_tokens(void* p, int n) { ((engine_settings*)p)->max_tokens = n; }
void* litert_lm_engine_create(void* p) {
    engine_settings* s = p; if (!s) return NULL;
    engine* e = calloc(1, sizeof *e); e->max_tokens = s->max_tokens; return e;
}
void litert_lm_engine_delete(void* p) { free(p); }

void* litert_lm_session_config_create(void) { session_config* c = calloc(1, sizeof *c); c->max_output = 256; c->apply_template = true; return c; }
void litert_lm_session_config_delete(void* p) { free(p); }
void litert_lm_session_config_set_max_output_tokens(void* p, int n) { ((session_config*)p)->max_output = n; }
void litert_lm_session_config_set_apply_prompt_template(void* p, bool b) { ((session_config*)p)->apply_template = b; }
void* litert_lm_engine_create_session(void* e, void* c) {
    if (!e || !c) return NULL;
    session* s = calloc(1, sizeof *s); s->max_output = ((session_config*)c)->max_output; return s;
}
void litert_lm_session_delete(void* p) { free(p); }
void litert_lm_session_cancel_process(void* p) { if (p) ((session*)p)->cancelled = 1; }

void* litert_lm_input_data_create(int type, const void* data, size_t size) {
    input_data* d = calloc(1, sizeof *d);
    d->type = type; d->size = size; d->data = malloc(size + 1);
    memcpy(d->data, data, size); d->data[size] = '\0'; return d;
}
void litert_lm_input_data_delete(void* p) { input_data* d = p; if (d) { free(d->data); free(d); } }

int litert_lm_session_generate_content_stream(void* p, const void* inputs, size_t n, litert_lm_stream_callback cb, void* data) {
    session* s = p;
    if (!s || !inputs || n == 0 || !cb) return 1;
    s->cancelled = 0;
    const input_data* in = inputs; /* one input per call in this stand-in */
    if (in->type != 0) return 2;
    stream_words(in->data, in->size, s->max_output, &s->cancelled, false, cb, data);
    return 0;
}

void* litert_lm_engine_tokenize(void* e, const char* text) {
    if (!e || !text) return NULL;
    tokenize_result* r = calloc(1, sizeof *r); r->count = count_words(text, strlen(text)); return r;
}
void litert_lm_tokenize_result_delete(void* p) { free(p); }
size_t litert_lm_tokenize_result_get_num_tokens(void* p) { return ((tokenize_result*)p)->count; }

const char* litert_lm_stream_chunk_get_text(void* p) { return ((stream_chunk*)p)->text; }
const char* litert_lm_stream_chunk_get_error(void* p) { return ((stream_chunk*)p)->error; }
bool litert_lm_stream_chunk_is_final(void* p) { return ((stream_chunk*)p)->final; }

void* litert_lm_conversation_config_create(void) { conversation_config* c = calloc(1, sizeof *c); c->max_output = 256; return c; }
void litert_lm_conversation_config_set_session_config(void* p, void* sc) { ((conversation_config*)p)->max_output = ((session_config*)sc)->max_output; }
void litert_lm_conversation_config_set_system_message(void* p, const char* j) { conversation_config* c = p; free(c->system); c->system = dup_or_null(j); }
void litert_lm_conversation_config_set_tools(void* p, const char* j) { conversation_config* c = p; free(c->tools); c->tools = dup_or_null(j); }
void litert_lm_conversation_config_set_messages(void* p, const char* j) { conversation_config* c = p; free(c->messages); c->messages = dup_or_null(j); }
void litert_lm_conversation_config_set_extra_context(void* p, const char* j) { (void)p; (void)j; }
void litert_lm_conversation_config_delete(void* p) {
    conversation_config* c = p; if (c) { free(c->system); free(c->tools); free(c->messages); free(c); }
}
void* litert_lm_conversation_create(void* e, void* p) {
    conversation_config* c = p; if (!e || !c) return NULL;
    conversation* v = calloc(1, sizeof *v);
    v->max_output = c->max_output; v->system = dup_or_null(c->system); v->messages = dup_or_null(c->messages); return v;
}
void* litert_lm_conversation_clone(void* p) {
    conversation* c = p; if (!c) return NULL;
    conversation* v = calloc(1, sizeof *v);
    v->max_output = c->max_output; v->system = dup_or_null(c->system); v->messages = dup_or_null(c->messages); return v;
}
void litert_lm_conversation_delete(void* p) { conversation* c = p; if (c) { free(c->system); free(c->messages); free(c); } }

/* Finds the text of the first "text" part (or string "content") in a message JSON. */
static const char* message_text(const char* json, size_t* len) {
    const char* keys[] = { "\"text\":\"", "\"content\":\"" };
    for (int k = 0; k < 2; k++) {
        const char* at = strstr(json, keys[k]);
        if (!at) continue;
        at += strlen(keys[k]);
        const char* end = at;
        while (*end && !(*end == '"' && end[-1] != '\\')) end++;
        *len = (size_t)(end - at);
        return at;
    }
    *len = 0; return json;
}

int litert_lm_conversation_send_message_stream(void* p, const char* message, const char* extra, void* args,
                                               litert_lm_stream_callback cb, void* data) {
    (void)extra;
    conversation* c = p;
    if (!c || !message || !cb) return 1;
    c->cancelled = 0;
    int max_output = args ? ((optional_args*)args)->max_output : c->max_output;
    size_t len; const char* text = message_text(message, &len);
    stream_words(text, len, max_output, &c->cancelled, true, cb, data);
    return 0;
}
/* The returned strings live until the next render on the same thread, as plain stand-in storage. */
static __thread char* rendered;
const char* litert_lm_conversation_render_message_to_string(void* p, const char* message) {
    conversation* c = p; if (!c || !message) return NULL;
    free(rendered);
    size_t n = strlen(message) + (c->messages ? strlen(c->messages) : 0) + (c->system ? strlen(c->system) : 0) + 3;
    rendered = malloc(n);
    snprintf(rendered, n, "%s\n%s\n%s", c->system ? c->system : "", c->messages ? c->messages : "", message);
    return rendered;
}
const char* litert_lm_conversation_render_preface_to_string(void* p) {
    conversation* c = p; if (!c) return NULL;
    free(rendered); rendered = strdup(c->system ? c->system : ""); return rendered;
}
void litert_lm_conversation_cancel_process(void* p) { if (p) ((conversation*)p)->cancelled = 1; }

void* litert_lm_conversation_optional_args_create(void) { optional_args* a = calloc(1, sizeof *a); a->max_output = 256; return a; }
void litert_lm_conversation_optional_args_set_max_output_tokens(void* p, int n) { ((optional_args*)p)->max_output = n; }
void litert_lm_conversation_optional_args_delete(void* p) { free(p); }
