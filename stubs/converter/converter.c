/*
 * Stand-in for the native conversion engine, which can't be had here (see shared/engine.md and the
 * README). A plain engine with two documents, Text and Html, enough for every job of the interop
 * to run: it reads text files as pages, one page a line, and writes them as text or html.
 * Built by src/nsPdfConverter.Interop.csproj into libconverter.so.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <uchar.h>

typedef int TNoteType;
typedef struct RevNotify { void (*Notify)(TNoteType noteType, int level, int info); } RevNotify;

typedef struct TFileObject TFileObject;
struct TFileObject {
    int  (*GetInfo)(TFileObject *self, void *info);
    int  (*Open)(TFileObject *self, const char16_t *filePath, int fileCap);
    void (*Close)(TFileObject *self);
    int  (*Control)(TFileObject *self, int cid, void *data);
    void (*Release)(TFileObject *self);
};
typedef struct TOperationControl TOperationControl;
struct TOperationControl {
    int  (*Start)(TOperationControl *self, int start, int end);
    int  (*Pause)(TOperationControl *self);
    int  (*Resume)(TOperationControl *self);
    int  (*Cancel)(TOperationControl *self);
    int  (*Status)(TOperationControl *self);
    int  (*Bind)(TOperationControl *self, TFileObject *inDocObj, TFileObject *outDocObj);
    int  (*AddRevNotify)(TOperationControl *self, RevNotify *notify);
    void (*RemoveRevNotify)(TOperationControl *self, int revId);
    void (*Release)(TOperationControl *self);
};
typedef struct TEnumObject TEnumObject;
struct TEnumObject {
    int  (*Reset)(TEnumObject *self, const char16_t *path);
    int  (*Count)(TEnumObject *self);
    TFileObject *(*Document)(TEnumObject *self, int docObjId);
    int  (*Convert)(TEnumObject *self, TFileObject *inDocObj, TFileObject *outDocObj,
                    TOperationControl **opCtrl);
    void (*Release)(TEnumObject *self);
};

/* Values shared with the interop: Capability, ControlId, NotifyType, NotifyContext, Status. */
enum { CAP_READ = 1, CAP_WRITE = 2 };
enum { QUERY_PASSWORD = 102 };
enum { NOTE_ERROR = 1, NOTE_INFOS = 3, NOTE_PROCESS = 4 };
enum { INFO_DONE_PAGE = 560, INFO_DONE_TARGET = 576, INFO_CANCEL_TARGET = 592,
       ERROR_PAGE_RANGE = 800, ERROR_ADAPTER_WRITING = 896 };
enum { READY = 65280, RUNNING = 65281, PAUSING = 65283, PAUSED = 65285, EXITING = 65287 };

typedef struct { char16_t Name[100], FileType[255], FileVersion[20]; int AccessCapability, Version; } Info;
typedef struct { const char16_t *FilePath, *OwnerPassword, *UserPassword; int PageCount; } PasswordInfo;

typedef void (*SaveLog)(const char16_t *log);
typedef void (*ExceptionThrown)(void);

static SaveLog save_log;
static ExceptionThrown exception_thrown;

static void log_line(const char *text)
{
    char16_t line[256];
    size_t i = 0;
    for (; text[i] && i < 255; i++)
        line[i] = (unsigned char)text[i];
    line[i] = 0;
    if (save_log)
        save_log(line);
}

/* UTF-16 to a new UTF-8 string, for the C library's file calls. */
static char *to_utf8(const char16_t *text)
{
    size_t n = 0;
    while (text[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        unsigned c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

/* The pages of a text file, one a line; NULL when it can't be read. */
typedef struct { char *text; char **pages; int count; } Pages;

static int read_pages(const char *path, Pages *pages)
{
    FILE *file = fopen(path, "rb");
    if (!file)
        return -1;
    size_t size = 0, capacity = 4096;
    char *text = malloc(capacity);
    for (size_t got; (got = fread(text + size, 1, capacity - size - 1, file)) > 0;) {
        size += got;
        if (capacity - size < 2)
            text = realloc(text, capacity *= 2);
    }
    fclose(file);
    text[size] = 0;
    pages->text = text;
    pages->pages = malloc(sizeof(char *) * (size + 1));
    pages->count = 0;
    for (char *line = text; *line;) {
        char *end = strchr(line, '\n');
        pages->pages[pages->count++] = line;
        if (!end)
            break;
        if (end > line && end[-1] == '\r')
            end[-1] = 0;
        *end = 0;
        line = end + 1;
    }
    return 0;
}

static void free_pages(Pages *pages)
{
    free(pages->text);
    free(pages->pages);
}

/* Documents */

typedef struct Document {
    TFileObject base;
    int refs;
    const char *name, *type;
    int capability;
    const char *header, *page_format, *footer;
    char *path;     /* the open file, or NULL */
    int open_cap;
} Document;

static void document_close(TFileObject *self)
{
    Document *doc = (Document *)self;
    free(doc->path);
    doc->path = NULL;
}

static void document_release(TFileObject *self)
{
    if (__atomic_sub_fetch(&((Document *)self)->refs, 1, __ATOMIC_ACQ_REL) == 0) {
        document_close(self);
        free(self);
    }
}

static void widen(char16_t *to, const char *from)
{
    while ((*to++ = (unsigned char)*from++))
        ;
}

static int document_get_info(TFileObject *self, void *data)
{
    Document *doc = (Document *)self;
    Info *info = data;
    memset(info, 0, sizeof *info);
    widen(info->Name, doc->name);
    widen(info->FileType, doc->type);
    widen(info->FileVersion, "1.0");
    info->AccessCapability = doc->capability;
    info->Version = 1 << 16;
    return 0;
}

static int document_open(TFileObject *self, const char16_t *filePath, int fileCap)
{
    Document *doc = (Document *)self;
    char *path = to_utf8(filePath), line[160];
    FILE *file = NULL;
    if ((fileCap & ~doc->capability) || ((fileCap & CAP_READ) && !(file = fopen(path, "rb")))) {
        free(path);
        snprintf(line, sizeof line, "%s: open refused", doc->name);
        log_line(line);
        return -1;
    }
    if (file)
        fclose(file);
    document_close(self);
    doc->path = path;
    doc->open_cap = fileCap;
    snprintf(line, sizeof line, "%s: opened for %s", doc->name,
             fileCap == (CAP_READ | CAP_WRITE) ? "reading and writing" : fileCap & CAP_READ ? "reading" : "writing");
    log_line(line);
    return 0;
}

static int document_control(TFileObject *self, int cid, void *data)
{
    Document *doc = (Document *)self;
    if (cid != QUERY_PASSWORD)
        return -1;
    PasswordInfo *info = data;
    char *path = info->FilePath ? to_utf8(info->FilePath) : doc->path;
    Pages pages;
    info->PageCount = path && read_pages(path, &pages) == 0 ? pages.count : -1;
    if (info->PageCount >= 0)
        free_pages(&pages);
    if (info->FilePath)
        free(path);
    return 0;
}

static Document *document_new(const char *name, const char *type, int capability,
                              const char *header, const char *page_format, const char *footer)
{
    Document *doc = calloc(1, sizeof *doc);
    doc->base = (TFileObject){ document_get_info, document_open, document_close, document_control, document_release };
    doc->refs = 1;
    doc->name = name;
    doc->type = type;
    doc->capability = capability;
    doc->header = header;
    doc->page_format = page_format;
    doc->footer = footer;
    return doc;
}

/* Operations */

enum { MAX_NOTIFY = 64 };

typedef struct Operation {
    TOperationControl base;
    int refs;
    Document *in, *out;
    pthread_mutex_t notify_lock, state_lock;
    pthread_cond_t state_changed;
    RevNotify *notifies[MAX_NOTIFY];
    int next_rev_id;
    int status;
    pthread_t worker;
    int has_worker;
    /* what the worker converts, taken at Start */
    Pages pages;
    int start, end;
    char *out_path;
    const char *header, *page_format, *footer;
} Operation;

static void notify(Operation *op, TNoteType type, int level, int info)
{
    pthread_mutex_lock(&op->notify_lock);
    for (int i = 0; i < MAX_NOTIFY; i++)
        if (op->notifies[i])
            op->notifies[i]->Notify(type, level, info);
    pthread_mutex_unlock(&op->notify_lock);
}

static void set_status(Operation *op, int status)
{
    pthread_mutex_lock(&op->state_lock);
    op->status = status;
    pthread_cond_broadcast(&op->state_changed);
    pthread_mutex_unlock(&op->state_lock);
}

/* After a page: waits while paused; tells whether the conversion was cancelled. */
static int cancelled_after_page(Operation *op)
{
    pthread_mutex_lock(&op->state_lock);
    if (op->status == PAUSING)
        op->status = PAUSED;
    while (op->status == PAUSED)
        pthread_cond_wait(&op->state_changed, &op->state_lock);
    int cancelled = op->status == EXITING;
    pthread_mutex_unlock(&op->state_lock);
    return cancelled;
}

static void *convert_pages(void *arg)
{
    Operation *op = arg;
    char line[160];
    FILE *out = fopen(op->out_path, "wb");
    if (!out) {
        if (exception_thrown)
            exception_thrown();
        notify(op, NOTE_ERROR, ERROR_ADAPTER_WRITING, 0);
        log_line("conversion failed: the output can't be created");
        set_status(op, READY);
        return NULL;
    }
    fputs(op->header, out);
    int written = 0, cancelled = 0;
    for (int page = op->start; page <= op->end && !cancelled; page++) {
        fprintf(out, op->page_format, op->pages.pages[page - 1]);
        fflush(out);
        written++;
        notify(op, NOTE_PROCESS, INFO_DONE_PAGE, page);
        cancelled = cancelled_after_page(op);
    }
    if (!cancelled)
        fputs(op->footer, out);
    fclose(out);
    notify(op, NOTE_INFOS, cancelled ? INFO_CANCEL_TARGET : INFO_DONE_TARGET, written);
    snprintf(line, sizeof line, "conversion %s: %d pages written", cancelled ? "cancelled" : "done", written);
    log_line(line);
    set_status(op, READY);
    return NULL;
}

static void wait_for_worker(Operation *op)
{
    if (op->has_worker) {
        pthread_join(op->worker, NULL);
        op->has_worker = 0;
        free_pages(&op->pages);
        free(op->out_path);
    }
}

static int operation_status(TOperationControl *self)
{
    Operation *op = (Operation *)self;
    pthread_mutex_lock(&op->state_lock);
    int status = op->status;
    pthread_mutex_unlock(&op->state_lock);
    return status;
}

static int operation_start(TOperationControl *self, int start, int end)
{
    Operation *op = (Operation *)self;
    char line[160];
    if (!op->in || !op->out || !op->in->path || !op->out->path || operation_status(self) != READY)
        return -1;
    wait_for_worker(op);
    if (read_pages(op->in->path, &op->pages) != 0)
        return -1;
    if (start < 1 || end > op->pages.count || start > end) {
        free_pages(&op->pages);
        notify(op, NOTE_ERROR, ERROR_PAGE_RANGE, start);
        return -1;
    }
    op->start = start;
    op->end = end;
    op->out_path = strdup(op->out->path);
    op->header = op->out->header;
    op->page_format = op->out->page_format;
    op->footer = op->out->footer;
    snprintf(line, sizeof line, "conversion started: pages %d to %d, %s to %s", start, end, op->in->name, op->out->name);
    log_line(line);
    set_status(op, RUNNING);
    op->has_worker = 1;
    pthread_create(&op->worker, NULL, convert_pages, op);
    return 0;
}

/* Moves the status from one of the given states to another; 0 when it did. */
static int change_status(Operation *op, int from1, int from2, int from3, int to)
{
    pthread_mutex_lock(&op->state_lock);
    int changed = op->status == from1 || op->status == from2 || op->status == from3;
    if (changed) {
        op->status = to;
        pthread_cond_broadcast(&op->state_changed);
    }
    pthread_mutex_unlock(&op->state_lock);
    return changed ? 0 : -1;
}

static int operation_pause(TOperationControl *self)
{
    return change_status((Operation *)self, RUNNING, RUNNING, RUNNING, PAUSING);
}

static int operation_resume(TOperationControl *self)
{
    return change_status((Operation *)self, PAUSING, PAUSED, PAUSED, RUNNING);
}

static int operation_cancel(TOperationControl *self)
{
    return change_status((Operation *)self, RUNNING, PAUSING, PAUSED, EXITING);
}

static int operation_bind(TOperationControl *self, TFileObject *inDocObj, TFileObject *outDocObj)
{
    Operation *op = (Operation *)self;
    if (inDocObj)
        __atomic_add_fetch(&((Document *)inDocObj)->refs, 1, __ATOMIC_RELAXED);
    if (outDocObj)
        __atomic_add_fetch(&((Document *)outDocObj)->refs, 1, __ATOMIC_RELAXED);
    if (op->in)
        document_release(&op->in->base);
    if (op->out)
        document_release(&op->out->base);
    op->in = (Document *)inDocObj;
    op->out = (Document *)outDocObj;
    return 0;
}

static int operation_add_rev_notify(TOperationControl *self, RevNotify *notify)
{
    Operation *op = (Operation *)self;
    int rev_id = -1;
    pthread_mutex_lock(&op->notify_lock);
    if (op->next_rev_id <= MAX_NOTIFY) {
        rev_id = op->next_rev_id++;
        op->notifies[rev_id - 1] = notify;
    }
    pthread_mutex_unlock(&op->notify_lock);
    return rev_id;
}

static void operation_remove_rev_notify(TOperationControl *self, int revId)
{
    Operation *op = (Operation *)self;
    pthread_mutex_lock(&op->notify_lock);
    if (revId >= 1 && revId <= MAX_NOTIFY)
        op->notifies[revId - 1] = NULL;
    pthread_mutex_unlock(&op->notify_lock);
}

static void operation_release(TOperationControl *self)
{
    Operation *op = (Operation *)self;
    if (__atomic_sub_fetch(&op->refs, 1, __ATOMIC_ACQ_REL) != 0)
        return;
    operation_cancel(self);
    wait_for_worker(op);
    operation_bind(self, NULL, NULL);
    pthread_mutex_destroy(&op->notify_lock);
    pthread_mutex_destroy(&op->state_lock);
    pthread_cond_destroy(&op->state_changed);
    free(op);
}

/* The enumeration */

typedef struct Enumeration {
    TEnumObject base;
    int refs;
    Document *documents[2];
    int count;
} Enumeration;

static int enumeration_reset(TEnumObject *self, const char16_t *path)
{
    Enumeration *e = (Enumeration *)self;
    char *folder = to_utf8(path);
    struct stat info;
    e->count = stat(folder, &info) == 0 && S_ISDIR(info.st_mode) ? 2 : 0;
    free(folder);
    return e->count ? 0 : -1;
}

static int enumeration_count(TEnumObject *self)
{
    return ((Enumeration *)self)->count;
}

static TFileObject *enumeration_document(TEnumObject *self, int docObjId)
{
    Enumeration *e = (Enumeration *)self;
    if (docObjId < 0 || docObjId >= e->count)
        return NULL;
    __atomic_add_fetch(&e->documents[docObjId]->refs, 1, __ATOMIC_RELAXED);
    return &e->documents[docObjId]->base;
}

static int enumeration_convert(TEnumObject *self, TFileObject *inDocObj, TFileObject *outDocObj,
                               TOperationControl **opCtrl)
{
    Operation *op = calloc(1, sizeof *op);
    op->base = (TOperationControl){ operation_start, operation_pause, operation_resume, operation_cancel,
                                    operation_status, operation_bind, operation_add_rev_notify,
                                    operation_remove_rev_notify, operation_release };
    op->refs = 1;
    op->next_rev_id = 1;
    op->status = READY;
    pthread_mutex_init(&op->notify_lock, NULL);
    pthread_mutex_init(&op->state_lock, NULL);
    pthread_cond_init(&op->state_changed, NULL);
    operation_bind(&op->base, inDocObj, outDocObj);
    *opCtrl = &op->base;
    return 0;
}

static void enumeration_release(TEnumObject *self)
{
    Enumeration *e = (Enumeration *)self;
    if (__atomic_sub_fetch(&e->refs, 1, __ATOMIC_ACQ_REL) != 0)
        return;
    for (int i = 0; i < 2; i++)
        document_release(&e->documents[i]->base);
    free(e);
}

TEnumObject *CreateEnumObject(SaveLog saveLog, ExceptionThrown exceptionThrown)
{
    save_log = saveLog;
    exception_thrown = exceptionThrown;
    Enumeration *e = calloc(1, sizeof *e);
    e->base = (TEnumObject){ enumeration_reset, enumeration_count, enumeration_document, enumeration_convert,
                             enumeration_release };
    e->refs = 1;
    e->count = 2;
    e->documents[0] = document_new("Text", "txt", CAP_READ | CAP_WRITE, "", "%s\n", "");
    e->documents[1] = document_new("Html", "html", CAP_WRITE, "<html><body>\n", "<p>%s</p>\n", "</body></html>\n");
    return &e->base;
}
