/*
 * rmsdk.c: a stand-in for the native reading SDK that the program calls through RMSDK_API.
 * The real SDK can't be had; this one does the same jobs on plain folders:
 *   library        the folder RMSDK_LIBRARY (default ~/DE/Library); its .epub and .pdf files are
 *                  the records; user bookshelves (tags) are kept in its ".tags" file
 *   devices        each sub-folder of RMSDK_DEVICES (default ~/DE/Devices) is a tethered device
 *                  with one partition, whose library is that sub-folder; a thread watches it
 *   reader         opens a book and counts its pages; it draws nothing
 *   licence server fulfilment, loan return and device activation always refuse: nothing here
 *                  is ever activated, so licensed books are refused too; a licensed book file
 *                  that holds the word "loan" is a loan, on its library's borrowed tag
 *   cloud          books in RMSDK_CLOUD (default ~/DE/Cloud) that a library lacks are downloaded
 * Strings cross as UTF-8; a getter writes at most *size bytes and sets *size to the whole length.
 */
#include <ctype.h>
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#ifdef _WIN32
#include <windows.h>
#include <direct.h>
#define API __declspec(dllexport)
#define CALL __stdcall
#define make_dir(p) _mkdir(p)
#define nap(ms) Sleep(ms)
#define HOME "USERPROFILE"
#else
#include <unistd.h>
#define API __attribute__((visibility("default")))
#define CALL
#define make_dir(p) mkdir(p, 0755)
#define nap(ms) usleep((ms) * 1000)
#define HOME "HOME"
#endif

/* RET_CODE, MSG_TYPE and RECORD_TYPE of RMSDK_API.cs, in the same order */
enum { SUCCESS, RECORD_EXISTS, PASSWORD_PROTECTED, NO_LOAN_TOKENS_FOUND, LOAN_NOT_ON_RECORD,
       USER_NOT_ACTIVATED, RET_ERROR, INVALID_ACSM };
enum { TRACE, LIBRARY_LOADED, LIBRARY_ERROR, RECORD_ADDED, RECORD_REMOVED, RECORD_CHANGED,
       TAG_ADDED, TAG_CHANGED, TAG_REMOVED, THUMBNAIL_CHANGED, DWNLD_START, DWNLD_PROGRESS,
       LICWRITE_PROGRESS, DWNLD_ERROR, DWNLD_END, OBJECTION_TO_AUTO_DOWNLOAD, DEVICE_ADDED,
       DEVICE_REMOVED, PARTITION_ADDED, PARTITION_REMOVED, CREATE_NEW_WEBVIEW, REMOVE_WEBVIEW,
       READER_PAGE_CHANGED };
enum { UNKNOWN, EPUB, PDF };

/* Every object starts with its "gone" flag; handles stay valid after removal. */
typedef struct lib lib;
typedef struct { int gone; lib *lib; char *path; int type; } rec;
typedef struct { int gone; char *name; rec **m; int nm; } tag;
struct lib { int gone, loaded; char *dir, *name; rec **r; int nr; tag **t; int nt; tag purchased, borrowed; };
typedef struct dev dev;
typedef struct { dev *dev; lib *lib; } part;
struct dev { int gone; char *name, *dir; part part; };
typedef struct { const char *id; } provider;
typedef struct { void *lib, *rec; } libsync_rec;
typedef struct { int pages, page; } reader;
typedef void (CALL *callback_t)(int msg, void *param1, void *param2);

static provider providers[2] = { { "primary" }, { "folder" } };
static volatile callback_t callback;
static lib primary_lib;
static dev **devs;
static int ndev;
static char *dev_root;
static pthread_mutex_t dev_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t watcher;
static volatile int watching;

static void notify(int msg, void *p1, void *p2)
{
    callback_t cb = callback;
    if (cb) cb(msg, p1, p2);
}

static void **grow(void **a, int n) { return realloc(a, (n + 1) * sizeof(void *)); }
#define PUSH(a, n, x) ((a) = (void *)grow((void **)(a), (n)), (a)[(n)++] = (x))

/* the i-th object of a that is not gone */
static void *nth(void **a, int n, unsigned i)
{
    for (int k = 0; k < n; k++)
        if (!*(int *)a[k] && i-- == 0) return a[k];
    return NULL;
}

static unsigned live(void **a, int n)
{
    unsigned c = 0;
    for (int k = 0; k < n; k++) c += !*(int *)a[k];
    return c;
}

static int put(const char *s, char *buf, unsigned *size)
{
    unsigned n = (unsigned)strlen(s);
    if (buf) memcpy(buf, s, n < *size ? n : *size);
    *size = n;
    return SUCCESS;
}

/* a file URL for a path; folders end with a separator */
static int put_url(const char *path, int folder, char *buf, unsigned *size)
{
    char *u = malloc(strlen(path) + 10);
    sprintf(u, "file://%s%s%s", path[0] == '/' ? "" : "/", path, folder ? "/" : "");
    for (char *c = u; *c; c++) if (*c == '\\') *c = '/';
    int r = put(u, buf, size);
    free(u);
    return r;
}

static char *join(const char *dir, const char *name)
{
    char *p = malloc(strlen(dir) + strlen(name) + 2);
    sprintf(p, "%s/%s", dir, name);
    return p;
}

static const char *base(const char *path)
{
    const char *b = path;
    for (const char *c = path; *c; c++) if (*c == '/' || *c == '\\') b = c + 1;
    return b;
}

static int is_dir(const char *path)
{
    struct stat s;
    return !stat(path, &s) && S_ISDIR(s.st_mode);
}

static void make_dirs(const char *path)
{
    char *p = strdup(path);
    for (char *c = p + 1; *c; c++)
        if (*c == '/' || *c == '\\') { char k = *c; *c = 0; make_dir(p); *c = k; }
    make_dir(p);
    free(p);
}

/* the folder named by an environment variable, else ~/DE/sub */
static char *folder(const char *var, const char *sub)
{
    const char *v = getenv(var), *home = getenv(HOME);
    if (v && *v) return strdup(v);
    char *de = join(home ? home : ".", "DE"), *f = join(de, sub);
    free(de);
    return f;
}

static int ends(const char *s, const char *ext)
{
    size_t n = strlen(s), k = strlen(ext);
    if (n < k) return 0;
    for (size_t i = 0; i < k; i++)
        if (tolower((unsigned char)s[n - k + i]) != ext[i]) return 0;
    return 1;
}

static int book_type(const char *name) { return ends(name, ".epub") ? EPUB : ends(name, ".pdf") ? PDF : UNKNOWN; }

static char *slurp(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *d = malloc(*len + 1);
    *len = (long)fread(d, 1, *len, f);
    fclose(f);
    return d;
}

static long count(const char *d, long n, const char *s)
{
    long c = 0, k = (long)strlen(s);
    for (long i = 0; i + k <= n; i++) c += !memcmp(d + i, s, k);
    return c;
}

/* a licensed book needs an activation this stand-in never has; other encrypted PDFs need a password */
static int protection(const char *d, long n, int type)
{
    if (type == EPUB) return count(d, n, "META-INF/rights.xml") ? USER_NOT_ACTIVATED : SUCCESS;
    if (count(d, n, "EBX_HANDLER")) return USER_NOT_ACTIVATED;
    return count(d, n, "/Encrypt") ? PASSWORD_PROTECTED : SUCCESS;
}

static int file_protection(const char *path, int type)
{
    long n;
    char *d = slurp(path, &n);
    int r = d ? protection(d, n, type) : SUCCESS;
    free(d);
    return r;
}

/* a licensed book whose file also holds the word "loan" is a loan: it goes on the borrowed tag */
static int is_loan(const char *path, int type)
{
    long n;
    char *d = slurp(path, &n);
    int r = d && protection(d, n, type) == USER_NOT_ACTIVATED && count(d, n, "loan");
    free(d);
    return r;
}

static int same_file(const char *a, const char *b)
{
#ifdef _WIN32
    char x[MAX_PATH], y[MAX_PATH];
    return _fullpath(x, a, MAX_PATH) && _fullpath(y, b, MAX_PATH) && !_stricmp(x, y);
#else
    struct stat s, t;
    return !stat(a, &s) && !stat(b, &t) && s.st_dev == t.st_dev && s.st_ino == t.st_ino;
#endif
}

/* copies in steps; a download reports each step */
static int copy_file(const char *from, const char *to, libsync_rec *download)
{
    FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
    char buf[65536];
    size_t n;
    long total = 0, done = 0;
    if (!out) { if (in) fclose(in); return 0; }
    fseek(in, 0, SEEK_END);
    total = ftell(in);
    fseek(in, 0, SEEK_SET);
    while ((n = fread(buf, 1, sizeof buf, in)) > 0) {
        fwrite(buf, 1, n, out);
        done += (long)n;
        double progress = (double)done / total;
        if (download) notify(DWNLD_PROGRESS, download, &progress);
    }
    fclose(in);
    return !fclose(out);
}

/* --- library --- */

static lib *primary(void)
{
    if (!primary_lib.dir) {
        primary_lib.dir = folder("RMSDK_LIBRARY", "Library");
        primary_lib.name = "";
        primary_lib.purchased.name = "purchased";
        primary_lib.borrowed.name = "borrowed";
        make_dirs(primary_lib.dir);
    }
    return &primary_lib;
}

static lib *L(lib *h) { return h ? h : primary(); }

static rec *find_rec(lib *l, const char *name)
{
    for (int i = 0; i < l->nr; i++)
        if (!l->r[i]->gone && !strcmp(base(l->r[i]->path), name)) return l->r[i];
    return NULL;
}

static rec *add_rec(lib *l, const char *name)
{
    rec *r = calloc(1, sizeof(rec));
    r->lib = l;
    r->path = join(l->dir, name);
    r->type = book_type(name);
    PUSH(l->r, l->nr, r);
    return r;
}

static tag *new_tag(lib *l, const char *name)
{
    tag *t = calloc(1, sizeof(tag));
    t->name = strdup(name);
    PUSH(l->t, l->nt, t);
    return t;
}

static void save_tags(lib *l)
{
    char *p = join(l->dir, ".tags");
    FILE *f = fopen(p, "w");
    free(p);
    if (!f) return;
    for (int i = 0; i < l->nt; i++) {
        if (l->t[i]->gone) continue;
        fprintf(f, "%s\n", l->t[i]->name);
        for (int j = 0; j < l->t[i]->nm; j++)
            if (!l->t[i]->m[j]->gone) fprintf(f, "\t%s\n", base(l->t[i]->m[j]->path));
    }
    fclose(f);
}

static void load_tags(lib *l)
{
    char line[1024], *p = join(l->dir, ".tags");
    FILE *f = fopen(p, "r");
    tag *t = NULL;
    free(p);
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        rec *r = line[0] == '\t' ? find_rec(l, line + 1) : NULL;
        if (t && r) PUSH(t->m, t->nm, r);
        else if (line[0] && line[0] != '\t') t = new_tag(l, line);
    }
    fclose(f);
}

/* adds a record for each book file in the folder that has none */
static int scan(lib *l)
{
    DIR *d = opendir(l->dir);
    struct dirent *e;
    if (!d) return 0;
    while ((e = readdir(d)))
        if (book_type(e->d_name) && !find_rec(l, e->d_name)) {
            rec *r = add_rec(l, e->d_name);
            if (is_loan(r->path, r->type)) PUSH(l->borrowed.m, l->borrowed.nm, r);
        }
    closedir(d);
    return 1;
}

API int CALL library_load(part *p, lib **out)
{
    static char message[4200];
    lib *l = p ? p->lib : primary();
    if (!l) {
        l = p->lib = calloc(1, sizeof(lib));
        l->dir = p->dev->dir;
        l->name = p->dev->name;
        l->purchased.name = "purchased";
        l->borrowed.name = "borrowed";
    }
    if (!scan(l)) {
        snprintf(message, sizeof message, "The library folder can't be read: %s", l->dir);
        notify(LIBRARY_ERROR, l, message);
        return RET_ERROR;
    }
    if (!l->loaded) load_tags(l);
    l->loaded = 1;
    *out = l;
    notify(LIBRARY_LOADED, l, NULL);
    return SUCCESS;
}

API int CALL library_getName(lib *h, char *buf, unsigned *size) { return put(L(h)->name, buf, size); }
API int CALL library_getDocumentFolderURL(lib *h, char *buf, unsigned *size) { return put_url(L(h)->dir, 1, buf, size); }
API unsigned CALL library_getRecordCount(lib *h) { return live((void **)L(h)->r, L(h)->nr); }
API rec *CALL library_getRecord(lib *h, unsigned i) { return nth((void **)L(h)->r, L(h)->nr, i); }

/* a file already in the library folder is registered; any other is copied in under its own name */
API int CALL library_addRecord(lib *h, const char *path, int type)
{
    lib *l = L(h);
    const char *name = base(path);
    FILE *f = fopen(path, "rb");
    if (!f) return RET_ERROR;
    fclose(f);
    int r = file_protection(path, type);
    if (r) return r;
    if (find_rec(l, name)) return RECORD_EXISTS;
    char *target = join(l->dir, name);
    f = fopen(target, "rb");
    if (f) fclose(f);
    r = f ? (same_file(path, target) ? SUCCESS : RECORD_EXISTS) : (copy_file(path, target, NULL) ? SUCCESS : RET_ERROR);
    free(target);
    if (r) return r;
    rec *added = add_rec(l, name);
    added->type = type;
    notify(RECORD_ADDED, l, added);
    return SUCCESS;
}

API int CALL library_removeRecord(lib *h, rec *r)
{
    lib *l = L(h);
    if (r->gone) return RET_ERROR;
    notify(RECORD_REMOVED, l, r);
    remove(r->path);
    r->gone = 1;
    save_tags(l);
    return SUCCESS;
}

API int CALL record_getURL(rec *r, char *buf, unsigned *size) { return put_url(r->path, 0, buf, size); }
API int CALL record_getType(rec *r) { return r->type; }

/* the title is the file name without its extension; the files carry no other metadata here */
API int CALL record_getMetadata(rec *r, const char *name, char *buf, unsigned *size)
{
    char title[1024];
    snprintf(title, sizeof title, "%s", base(r->path));
    char *dot = strrchr(title, '.');
    if (dot) *dot = 0;
    return put(strcmp(name, "DC.title") ? "" : title, buf, size);
}

API int CALL record_checkPermission(rec *r) { return file_protection(r->path, r->type); }

/* --- tags: the built-in purchased and borrowed tags come first --- */

API tag *CALL library_getPurchasedTag(lib *h) { return &L(h)->purchased; }
API tag *CALL library_getBorrowedTag(lib *h) { return &L(h)->borrowed; }
API unsigned CALL library_getTagCount(lib *h) { return 2 + live((void **)L(h)->t, L(h)->nt); }

API tag *CALL library_getTag(lib *h, unsigned i)
{
    lib *l = L(h);
    return i == 0 ? &l->purchased : i == 1 ? &l->borrowed : nth((void **)l->t, l->nt, i - 2);
}

API int CALL tag_getName(tag *t, char *buf, unsigned *size) { return put(t->name, buf, size); }

API int CALL library_addTag(lib *h, const char *name)
{
    lib *l = L(h);
    tag *t = new_tag(l, name);
    save_tags(l);
    notify(TAG_ADDED, l, t);
    return SUCCESS;
}

API int CALL library_renameTag(lib *h, tag *t, const char *name)
{
    lib *l = L(h);
    free(t->name);
    t->name = strdup(name);
    save_tags(l);
    notify(TAG_CHANGED, l, t);
    return SUCCESS;
}

API int CALL library_removeTag(lib *h, tag *t)
{
    lib *l = L(h);
    notify(TAG_REMOVED, l, t);
    t->gone = 1;
    save_tags(l);
    return SUCCESS;
}

API int CALL tag_hasRecord(tag *t, rec *r)
{
    for (int i = 0; i < t->nm; i++) if (t->m[i] == r) return 1;
    return 0;
}

API int CALL tag_addRecord(lib *h, tag *t, rec *r)
{
    lib *l = L(h);
    if (!tag_hasRecord(t, r)) PUSH(t->m, t->nm, r);
    save_tags(l);
    notify(RECORD_CHANGED, l, r);
    return SUCCESS;
}

/* --- devices: provider 0 is the primary library, provider 1 the devices folder --- */

static void scan_devices(int announce)
{
    DIR *d = opendir(dev_root);
    struct dirent *e;
    while (d && (e = readdir(d))) {
        char *dir = join(dev_root, e->d_name);
        int known = 0;
        for (int i = 0; i < ndev; i++) known |= !devs[i]->gone && !strcmp(devs[i]->name, e->d_name);
        if (e->d_name[0] == '.' || known || !is_dir(dir)) { free(dir); continue; }
        dev *v = calloc(1, sizeof(dev));
        v->name = strdup(e->d_name);
        v->dir = dir;
        v->part.dev = v;
        pthread_mutex_lock(&dev_lock);
        PUSH(devs, ndev, v);
        pthread_mutex_unlock(&dev_lock);
        if (announce) notify(DEVICE_ADDED, v, NULL);
    }
    if (d) closedir(d);
    for (int i = 0; i < ndev; i++) {
        if (devs[i]->gone || is_dir(devs[i]->dir)) continue;
        devs[i]->gone = 1;
        if (devs[i]->part.lib) devs[i]->part.lib->gone = 1;
        if (announce) {
            notify(PARTITION_REMOVED, &devs[i]->part, NULL);
            notify(DEVICE_REMOVED, devs[i], NULL);
        }
    }
}

static void *watch(void *unused)
{
    while (watching) {
        nap(200);
        scan_devices(1);
    }
    return unused;
}

API provider *CALL deviceProvider_getProvider(unsigned i) { return i < 2 ? &providers[i] : NULL; }
API int CALL deviceProvider_getIdentifier(provider *p, char *buf, unsigned *size) { return put(p->id, buf, size); }

API dev *CALL deviceProvider_getDevice(provider *p, unsigned i)
{
    if (p != &providers[1]) return NULL;
    pthread_mutex_lock(&dev_lock);
    dev *v = nth((void **)devs, ndev, i);
    pthread_mutex_unlock(&dev_lock);
    return v;
}

API provider *CALL device_getProvider(dev *v) { return v ? &providers[1] : &providers[0]; }
API int CALL device_getDeviceName(dev *v, char *buf, unsigned *size) { return put(v->name, buf, size); }
API int CALL device_getDeviceType(dev *v, char *buf, unsigned *size) { return put("tethered", buf, size); }
API part *CALL device_getPartition(dev *v, unsigned i) { return i == 0 ? &v->part : NULL; }
API dev *CALL partition_getDevice(part *p) { return p->dev; }
API int CALL partition_getPartitionName(part *p, char *buf, unsigned *size) { return put(p->dev->name, buf, size); }
API int CALL partition_getPartitionType(part *p, char *buf, unsigned *size) { return put("folder", buf, size); }
API int CALL partition_getRootURL(part *p, char *buf, unsigned *size) { return put_url(p->dev->dir, 1, buf, size); }

/* --- reader: a PDF has a page per page object, an EPUB one per 1024 bytes --- */

API int CALL reader_open(const char *path, int type, reader **out)
{
    long n;
    char *d = slurp(path, &n);
    if (!d) return RET_ERROR;
    int r = protection(d, n, type);
    if (!r) {
        reader *rd = calloc(1, sizeof(reader));
        rd->pages = type == PDF ? count(d, n, "/Type /Page") + count(d, n, "/Type/Page")
                                  - count(d, n, "/Type /Pages") - count(d, n, "/Type/Pages")
                                : (n + 1023) / 1024;
        if (rd->pages < 1) rd->pages = 1;
        rd->page = 1;
        *out = rd;
    }
    free(d);
    return r;
}

API int CALL reader_getPageCount(reader *rd) { return rd->pages; }

API int CALL reader_goToPage(reader *rd, int page)
{
    if (page < 1 || page > rd->pages) return RET_ERROR;
    rd->page = page;
    notify(READER_PAGE_CHANGED, rd, (void *)(intptr_t)page);
    return SUCCESS;
}

API void CALL reader_close(reader *rd) { free(rd); }

/* --- licence server: this stand-in never activates, so it always refuses --- */

static int refuse(const char *request)
{
    notify(TRACE, (void *)request, NULL);
    return USER_NOT_ACTIVATED;
}

API int CALL fulfillment_fulfill(lib *h, const char *acsm)
{
    long n;
    char *d = slurp(acsm, &n);
    int r = !d ? RET_ERROR : count(d, n, "fulfillmentToken") ? refuse("fulfilment refused: not activated") : INVALID_ACSM;
    free(d);
    return r;
}

API int CALL drm_returnLoan(lib *h, rec *r) { return refuse("loan return refused: not activated"); }
API int CALL drm_activateDevice(dev *v) { return refuse("device activation refused: no activation here"); }

/* --- cloud: downloads the books of the cloud folder that the library lacks, when allowed --- */

API int CALL libsync_sync(lib *h)
{
    lib *l = L(h);
    char *cloud = folder("RMSDK_CLOUD", "Cloud");
    DIR *d = opendir(cloud);
    struct dirent *e;
    while (d && (e = readdir(d))) {
        int allow = 0;
        if (!book_type(e->d_name) || find_rec(l, e->d_name)) continue;
        notify(OBJECTION_TO_AUTO_DOWNLOAD, &allow, NULL);
        char *from = join(cloud, e->d_name), *to = join(l->dir, e->d_name);
        struct stat existing;
        FILE *f = allow == 1 && stat(to, &existing) ? fopen(to, "wb") : NULL;
        if (f) {
            fclose(f);
            rec *r = add_rec(l, e->d_name);
            libsync_rec s = { l, r };
            notify(RECORD_ADDED, l, r);
            notify(DWNLD_START, &s, NULL);
            int ok = copy_file(from, to, &s);
            if (is_loan(to, r->type)) tag_addRecord(l, &l->borrowed, r);
            if (ok && file_protection(to, r->type) == USER_NOT_ACTIVATED) {
                /* a licensed book's licence can't be written without an activation */
                double written = 0;
                notify(LICWRITE_PROGRESS, &s, &written);
                ok = 0;
            }
            notify(ok ? DWNLD_END : DWNLD_ERROR, &s, NULL);
            if (ok) notify(THUMBNAIL_CHANGED, l, r);
        }
        free(from);
        free(to);
    }
    if (d) closedir(d);
    free(cloud);
    return SUCCESS;
}

/* --- start and end --- */

API int CALL rmsdk_init(const char *resFolder)
{
    if (watching) return SUCCESS;
    primary();
    dev_root = folder("RMSDK_DEVICES", "Devices");
    make_dirs(dev_root);
    scan_devices(0);
    watching = 1;
    pthread_create(&watcher, NULL, watch, NULL);
    return SUCCESS;
}

API void CALL rmsdk_quit(void)
{
    if (!watching) return;
    watching = 0;
    pthread_join(watcher, NULL);
}

API void CALL rmsdk_setCallBack(callback_t cb) { callback = cb; }
API int CALL de_getVersionInfo(char *buf, unsigned *size) { return put("rmsdk stand-in 1.0", buf, size); }
