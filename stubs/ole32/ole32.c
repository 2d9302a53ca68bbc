/*
 * ole32.c - stand-in for Windows' ole32.dll and the shell's link object (CLSID_ShellLink,
 * {00021401-0000-0000-C000-000000000046}) on this Linux machine.
 *
 * It exists only so that Installer.CreateShortcut runs under Mono. There,
 * Activator.CreateInstance(Type.GetTypeFromCLSID(...)) P/Invokes CoCreateInstance from
 * "ole32.dll"; Mono finds this library as libole32.so on LD_LIBRARY_PATH, and without it the
 * process aborts natively. Nothing else from ole32 is needed on that path. (Mono 6.8 also aborts,
 * rather than throwing COMException, if CoCreateInstance fails there, so for CLSID_ShellLink it
 * fails only when out of memory.)
 *
 * What it does: CoCreateInstance hands out, for CLSID_ShellLink only, a heap object with two
 * interface pointers whose vtables follow Installer's IShellLinkW and IPersistFile declarations
 * slot by slot (IUnknown's three slots first). QueryInterface answers IUnknown and IShellLinkW
 * with the first pointer and IPersistFile with the second; AddRef/Release count references and
 * the object is freed at zero. SetPath, SetWorkingDirectory, SetArguments, SetIconLocation and
 * SetDescription keep their UTF-16 arguments as UTF-8. IPersistFile.Save writes them to the given
 * path as a small UTF-8 text file, one "key=value" line each:
 *     target=...  workdir=...  arguments=...  icon=PATH,INDEX  description=...
 * This is not a Windows .lnk file. Every other slot returns E_NOTIMPL; any other CLSID gets
 * REGDB_E_CLASSNOTREG.
 *
 * Build: gcc -shared -fPIC -O2 -o libole32.so ole32.c
 */
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#if defined(__i386__)
#define COMCALL __attribute__((stdcall)) /* Mono calls COM slots and this P/Invoke as stdcall */
#else
#define COMCALL
#endif
#define EXPORT __attribute__((visibility("default")))

typedef int32_t HRESULT;
typedef uint16_t WCHAR; /* Mono marshals LPWStr as UTF-16 on Linux too */
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef void (*Slot)(void); /* generic function pointer type for vtable entries */

#define S_OK                ((HRESULT)0)
#define E_NOTIMPL           ((HRESULT)0x80004001u)
#define E_NOINTERFACE       ((HRESULT)0x80004002u)
#define E_POINTER           ((HRESULT)0x80004003u)
#define E_FAIL              ((HRESULT)0x80004005u)
#define E_OUTOFMEMORY       ((HRESULT)0x8007000Eu)
#define E_INVALIDARG        ((HRESULT)0x80070057u)
#define E_ACCESSDENIED      ((HRESULT)0x80070005u)
#define E_PATHNOTFOUND      ((HRESULT)0x80070003u) /* HRESULT_FROM_WIN32(ERROR_PATH_NOT_FOUND) */
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110u)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154u)

/* All share the tail C000-000000000046 and differ only in the first field. */
#define MS_GUID(d1) { d1, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } }
static const GUID CLSID_ShellLink  = MS_GUID(0x00021401);
static const GUID IID_IUnknown     = MS_GUID(0x00000000);
static const GUID IID_IShellLinkW  = MS_GUID(0x000214F9);
static const GUID IID_IPersistFile = MS_GUID(0x0000010B);

static int same_guid(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

typedef struct {
    const Slot *shell;   /* IShellLinkW* and IUnknown* point here */
    const Slot *persist; /* IPersistFile* points here */
    uint32_t refs;
    char *path, *workdir, *args, *icon, *desc; /* UTF-8, NULL when never set */
    int icon_index;
} Link;

static Link *from_shell(void *p) { return (Link *)p; }
static Link *from_persist(void *p) { return (Link *)((char *)p - offsetof(Link, persist)); }

/* UTF-16 (surrogate pairs allowed; lone surrogates become U+FFFD) to a new UTF-8 string. */
static char *to_utf8(const WCHAR *s)
{
    static const WCHAR empty = 0;
    size_t n = 0, o = 0;
    char *out;
    if (!s) s = &empty; /* a null string arrives as NULL: treat it as empty */
    while (s[n]) n++;
    if (!(out = malloc(n * 3 + 1))) return NULL; /* 3 bytes per unit is the worst case */
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = '\0';
    return out;
}

static HRESULT keep(char **field, const WCHAR *value)
{
    char *s = to_utf8(value);
    if (!s) return E_OUTOFMEMORY;
    free(*field);
    *field = s;
    return S_OK;
}

/* IUnknown, shared by both interfaces through the Link pointer. */
static HRESULT query(Link *l, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (!iid) { *out = NULL; return E_INVALIDARG; }
    if (same_guid(iid, &IID_IUnknown) || same_guid(iid, &IID_IShellLinkW)) *out = &l->shell;
    else if (same_guid(iid, &IID_IPersistFile)) *out = &l->persist;
    else { *out = NULL; return E_NOINTERFACE; }
    __atomic_add_fetch(&l->refs, 1, __ATOMIC_SEQ_CST);
    return S_OK;
}

static uint32_t add_ref(Link *l) { return __atomic_add_fetch(&l->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t release(Link *l)
{
    uint32_t n = __atomic_sub_fetch(&l->refs, 1, __ATOMIC_SEQ_CST);
    if (n == 0) {
        free(l->path); free(l->workdir); free(l->args); free(l->icon); free(l->desc);
        free(l);
    }
    return n;
}

static HRESULT COMCALL sl_QueryInterface(void *t, const GUID *iid, void **out) { return query(from_shell(t), iid, out); }
static uint32_t COMCALL sl_AddRef(void *t) { return add_ref(from_shell(t)); }
static uint32_t COMCALL sl_Release(void *t) { return release(from_shell(t)); }
static HRESULT COMCALL pf_QueryInterface(void *t, const GUID *iid, void **out) { return query(from_persist(t), iid, out); }
static uint32_t COMCALL pf_AddRef(void *t) { return add_ref(from_persist(t)); }
static uint32_t COMCALL pf_Release(void *t) { return release(from_persist(t)); }

/* Slots that are declared but not used; each keeps its real parameter list. */
#define NOT_IMPLEMENTED(name, ...) \
    static HRESULT COMCALL name(void *t, __VA_ARGS__) { (void)t; return E_NOTIMPL; }
NOT_IMPLEMENTED(sl_GetPath, WCHAR *file, int length, void *find_data, uint32_t flags)
NOT_IMPLEMENTED(sl_GetIDList, void **id_list)
NOT_IMPLEMENTED(sl_SetIDList, void *id_list)
NOT_IMPLEMENTED(sl_GetDescription, WCHAR *name, int length)
NOT_IMPLEMENTED(sl_GetWorkingDirectory, WCHAR *dir, int length)
NOT_IMPLEMENTED(sl_GetArguments, WCHAR *args, int length)
NOT_IMPLEMENTED(sl_GetHotkey, int16_t *hotkey)
NOT_IMPLEMENTED(sl_SetHotkey, int16_t hotkey)
NOT_IMPLEMENTED(sl_GetShowCmd, int *show_cmd)
NOT_IMPLEMENTED(sl_SetShowCmd, int show_cmd)
NOT_IMPLEMENTED(sl_GetIconLocation, WCHAR *path, int length, int *icon)
NOT_IMPLEMENTED(sl_SetRelativePath, const WCHAR *path, uint32_t reserved)
NOT_IMPLEMENTED(sl_Resolve, void *window, uint32_t flags)
NOT_IMPLEMENTED(pf_GetClassID, GUID *class_id)
NOT_IMPLEMENTED(pf_Load, const WCHAR *file, uint32_t mode)
NOT_IMPLEMENTED(pf_SaveCompleted, const WCHAR *file)
NOT_IMPLEMENTED(pf_GetCurFile, WCHAR **file)
static HRESULT COMCALL pf_IsDirty(void *t) { (void)t; return E_NOTIMPL; }

static HRESULT COMCALL sl_SetDescription(void *t, const WCHAR *s) { return keep(&from_shell(t)->desc, s); }
static HRESULT COMCALL sl_SetWorkingDirectory(void *t, const WCHAR *s) { return keep(&from_shell(t)->workdir, s); }
static HRESULT COMCALL sl_SetArguments(void *t, const WCHAR *s) { return keep(&from_shell(t)->args, s); }
static HRESULT COMCALL sl_SetPath(void *t, const WCHAR *s) { return keep(&from_shell(t)->path, s); }
static HRESULT COMCALL sl_SetIconLocation(void *t, const WCHAR *s, int index)
{
    HRESULT hr = keep(&from_shell(t)->icon, s);
    if (hr == S_OK) from_shell(t)->icon_index = index;
    return hr;
}

static HRESULT COMCALL pf_Save(void *t, const WCHAR *file, int remember)
{
    Link *l = from_persist(t);
    char *name;
    FILE *f;
    int bad;
    (void)remember; /* there is no "current file" to remember: GetCurFile is not implemented */
    if (!file) return E_INVALIDARG;
    if (!(name = to_utf8(file))) return E_OUTOFMEMORY;
    f = fopen(name, "wb");
    free(name);
    if (!f) {
        if (errno == EACCES || errno == EPERM || errno == EROFS) return E_ACCESSDENIED;
        if (errno == ENOENT || errno == ENOTDIR) return E_PATHNOTFOUND;
        return E_FAIL;
    }
#define V(s) ((s) ? (s) : "")
    fprintf(f, "target=%s\nworkdir=%s\narguments=%s\nicon=%s,%d\ndescription=%s\n",
            V(l->path), V(l->workdir), V(l->args), V(l->icon), l->icon_index, V(l->desc));
#undef V
    bad = ferror(f);
    if (fclose(f) != 0) bad = 1;
    return bad ? E_FAIL : S_OK;
}

/* Vtables in the order Installer declares the interfaces; the number is the slot. */
static const Slot shell_link_vtbl[] = {
    (Slot)sl_QueryInterface,      /*  0 */
    (Slot)sl_AddRef,              /*  1 */
    (Slot)sl_Release,             /*  2 */
    (Slot)sl_GetPath,             /*  3 */
    (Slot)sl_GetIDList,           /*  4 */
    (Slot)sl_SetIDList,           /*  5 */
    (Slot)sl_GetDescription,      /*  6 */
    (Slot)sl_SetDescription,      /*  7 */
    (Slot)sl_GetWorkingDirectory, /*  8 */
    (Slot)sl_SetWorkingDirectory, /*  9 */
    (Slot)sl_GetArguments,        /* 10 */
    (Slot)sl_SetArguments,        /* 11 */
    (Slot)sl_GetHotkey,           /* 12 */
    (Slot)sl_SetHotkey,           /* 13 */
    (Slot)sl_GetShowCmd,          /* 14 */
    (Slot)sl_SetShowCmd,          /* 15 */
    (Slot)sl_GetIconLocation,     /* 16 */
    (Slot)sl_SetIconLocation,     /* 17 */
    (Slot)sl_SetRelativePath,     /* 18 */
    (Slot)sl_Resolve,             /* 19 */
    (Slot)sl_SetPath,             /* 20 */
};
static const Slot persist_file_vtbl[] = {
    (Slot)pf_QueryInterface,      /*  0 */
    (Slot)pf_AddRef,              /*  1 */
    (Slot)pf_Release,             /*  2 */
    (Slot)pf_GetClassID,          /*  3 */
    (Slot)pf_IsDirty,             /*  4 */
    (Slot)pf_Load,                /*  5 */
    (Slot)pf_Save,                /*  6 */
    (Slot)pf_SaveCompleted,       /*  7 */
    (Slot)pf_GetCurFile,          /*  8 */
};

EXPORT HRESULT COMCALL CoCreateInstance(const GUID *clsid, void *outer, uint32_t context,
                                        const GUID *iid, void **out)
{
    Link *l;
    HRESULT hr;
    (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!clsid || !same_guid(clsid, &CLSID_ShellLink)) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    if (!(l = calloc(1, sizeof *l))) return E_OUTOFMEMORY;
    l->shell = shell_link_vtbl;
    l->persist = persist_file_vtbl;
    l->refs = 1;
    hr = query(l, iid, out); /* takes its own reference on success */
    release(l);              /* drops the creation reference; frees l if query failed */
    return hr;
}
