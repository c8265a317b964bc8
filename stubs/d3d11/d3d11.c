/* Plain stand-in for Windows' Direct3D 11 runtime (d3d11.dll, the DXGI objects reached through its
 * device, and d3dcompiler_47.dll), which is a renderer and a device and is not on Linux. It is not
 * rebuilt: it exports D3D11CreateDevice and D3DCompile and hands out COM objects whose tables fill only
 * the slots that AltRDP.Media calls, in the Windows SDK's slot order; the other slots stay empty.
 * Textures and buffers own real memory that Map, CopySubresourceRegion and CopyResource work on.
 * A view holds its resource, and the context its bound render target, as the runtime does; ResizeBuffers
 * refuses while its back buffer is held so. Other pipeline state, Clear, Draw and Present do nothing;
 * D3DCompile returns the source text as the blob.
 * The device, its context and the DXGI device, adapter and factory hold no state and are static;
 * every other object is freed by Release at zero. */
#include <stdlib.h>
#include <string.h>

typedef int HRESULT;
typedef unsigned UINT;
typedef struct { unsigned d1; unsigned short d2, d3; unsigned char d4[8]; } GUID;
typedef struct { UINT Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags, CPUAccessFlags, MiscFlags; } TEXTURE2D_DESC;
typedef struct { const unsigned char *pSysMem; UINT SysMemPitch, SysMemSlicePitch; } SUBRESOURCE_DATA;
typedef struct { unsigned char *pData; UINT RowPitch, DepthPitch; } MAPPED_SUBRESOURCE;

enum { FORMAT_NV12 = 103 };

static const GUID IID_IDXGIDevice = { 0x54ec77fa, 0x1377, 0x44e6, { 0x8c, 0x32, 0x88, 0xfd, 0x5f, 0x44, 0xc8, 0x4c } };
static const GUID IID_IDXGIDevice1 = { 0x77db970f, 0x6276, 0x48ba, { 0xba, 0x28, 0x07, 0x01, 0x43, 0xb4, 0x39, 0x2c } };

/* One shape for every object: a texture or buffer uses desc/pitch/slice/mem, a blob mem/slice,
 * a swapchain back/matrix, a view back. */
typedef struct Obj
{
    void **vtbl;
    UINT refs;
    TEXTURE2D_DESC desc;
    UINT pitch, slice;      /* row pitch and bytes per subresource */
    unsigned char *mem;
    struct Obj *back;       /* swapchain's back buffer, or a view's resource */
    float matrix[6];        /* swapchain's DXGI_MATRIX_3X2_F */
} Obj;

static HRESULT nop() { return 0; }
static UINT static_ref() { return 1; }
static UINT add_ref(Obj *o) { return ++o->refs; }

static UINT release(Obj *o)
{
    if (--o->refs) return o->refs;
    if (o->back) release(o->back);
    free(o->mem);
    free(o);
    return 0;
}

static HRESULT query_self(Obj *o, const GUID *iid, void **out)
{
    ((UINT (*)(Obj *))o->vtbl[1])(o);   /* AddRef */
    *out = o;
    return 0;
}

static void *plain_vt[3] = { query_self, add_ref, release };

static Obj *new_obj(void **vtbl)
{
    Obj *o = calloc(1, sizeof(Obj));
    o->vtbl = vtbl;
    o->refs = 1;
    return o;
}

static HRESULT created(Obj *o, void **out)
{
    *out = o;
    return 0;
}

/* ---------- Resources ---------- */

static HRESULT texture_get_desc(Obj *o, TEXTURE2D_DESC *desc) { *desc = o->desc; return 0; }

static void *texture_vt[11] = { query_self, add_ref, release, [10] = texture_get_desc };

static int is_nv12(Obj *t) { return t->desc.Format == FORMAT_NV12; }
static UINT row_bytes(Obj *t) { return t->desc.Width * (is_nv12(t) ? 1 : 4); }

/* An NV12 slice is Height rows of luma, then Height/2 rows of interleaved CbCr, at one pitch. */
static UINT rows(Obj *t) { return t->desc.Height + (is_nv12(t) ? t->desc.Height / 2 : 0); }

static Obj *new_texture(const TEXTURE2D_DESC *desc, const SUBRESOURCE_DATA *init)
{
    Obj *t = new_obj(texture_vt);
    t->desc = *desc;
    t->pitch = (row_bytes(t) + 63) / 64 * 64;
    t->slice = t->pitch * rows(t);
    t->mem = calloc(desc->ArraySize, t->slice);
    for (UINT s = 0; init && s < desc->ArraySize; s++)
        for (UINT r = 0; r < rows(t); r++)
            memcpy(t->mem + s * t->slice + r * t->pitch, init[s].pSysMem + r * init[s].SysMemPitch, row_bytes(t));
    return t;
}

static HRESULT create_texture2d(void *device, const TEXTURE2D_DESC *desc, const SUBRESOURCE_DATA *init, void **out)
{
    return created(new_texture(desc, init), out);
}

static HRESULT create_buffer(void *device, const UINT *desc, const void *init, void **out)
{
    Obj *b = new_obj(plain_vt);
    b->pitch = b->slice = desc[0];   /* ByteWidth */
    b->mem = calloc(1, b->slice);
    return created(b, out);
}

static HRESULT create_view(void *device, Obj *resource, const void *desc, void **out)
{
    Obj *view = new_obj(plain_vt);
    add_ref(view->back = resource);
    return created(view, out);
}
static HRESULT create_shader(void *device, const void *code, size_t size, void *linkage, void **out) { return created(new_obj(plain_vt), out); }
static HRESULT create_state(void *device, const void *desc, void **out) { return created(new_obj(plain_vt), out); }

/* ---------- DXGI ---------- */

static HRESULT swapchain_get_buffer(Obj *sc, UINT index, const GUID *iid, void **out)
{
    add_ref(sc->back);
    return created(sc->back, out);
}

static void new_back_buffer(Obj *sc, UINT width, UINT height, UINT format)
{
    TEXTURE2D_DESC desc = { width, height, 1, 1, format, 1, 0, 0, 0x20 /* RENDER_TARGET */ };
    sc->back = new_texture(&desc, NULL);
}

static HRESULT swapchain_resize_buffers(Obj *sc, UINT count, UINT width, UINT height, UINT format, UINT flags)
{
    UINT keep = format ? format : sc->back->desc.Format;
    if (sc->back->refs > 1) return (HRESULT)0x887a0001;   /* DXGI_ERROR_INVALID_CALL */
    release(sc->back);
    new_back_buffer(sc, width, height, keep);
    return 0;
}

static HRESULT swapchain_set_matrix(Obj *sc, const float *m) { memcpy(sc->matrix, m, sizeof sc->matrix); return 0; }
static HRESULT swapchain_get_matrix(Obj *sc, float *m) { memcpy(m, sc->matrix, sizeof sc->matrix); return 0; }

static void *swapchain_vt[36] = {
    query_self, add_ref, release,
    [8] = nop, [9] = swapchain_get_buffer, [13] = swapchain_resize_buffers,
    [34] = swapchain_set_matrix, [35] = swapchain_get_matrix,
};

/* desc: DXGI_SWAP_CHAIN_DESC1, of which Width, Height and Format are read. */
static HRESULT factory_create_swapchain(void *factory, void *device, const UINT *desc, void *output, void **out)
{
    Obj *sc = new_obj(swapchain_vt);
    new_back_buffer(sc, desc[0], desc[1], desc[2]);
    sc->matrix[0] = sc->matrix[3] = 1;
    return created(sc, out);
}

static void *factory_vt[25] = { query_self, static_ref, static_ref, [24] = factory_create_swapchain };
static Obj factory = { factory_vt };

static HRESULT adapter_get_parent(void *adapter, const GUID *iid, void **out) { return created(&factory, out); }
static void *adapter_vt[7] = { query_self, static_ref, static_ref, [6] = adapter_get_parent };
static Obj adapter = { adapter_vt };

static HRESULT dxgi_get_adapter(void *dxgi, void **out) { return created(&adapter, out); }
static void *dxgi_vt[13] = { query_self, static_ref, static_ref, [7] = dxgi_get_adapter, [12] = nop };
static Obj dxgi_device = { dxgi_vt };

/* ---------- Device and immediate context ---------- */

static HRESULT device_query(Obj *device, const GUID *iid, void **out)
{
    if (!memcmp(iid, &IID_IDXGIDevice, sizeof(GUID)) || !memcmp(iid, &IID_IDXGIDevice1, sizeof(GUID)))
        return created(&dxgi_device, out);
    return query_self(device, iid, out);
}

static void *device_vt[24] = {
    device_query, static_ref, static_ref,
    [3] = create_buffer, [5] = create_texture2d, [7] = create_view, [9] = create_view,
    [12] = create_shader, [15] = create_shader, [20] = create_state, [23] = create_state,
};
static Obj device = { device_vt };

static HRESULT context_map(void *context, Obj *res, UINT sub, UINT type, UINT flags, MAPPED_SUBRESOURCE *mapped)
{
    mapped->pData = res->mem + sub * res->slice;
    mapped->RowPitch = res->pitch;
    mapped->DepthPitch = res->slice;
    return 0;
}

/* Copies the rows that both slices hold, plane by plane, each at its own pitch. */
static void copy_slice(Obj *dst, UINT dst_sub, Obj *src, UINT src_sub)
{
    UINT width = row_bytes(dst) < row_bytes(src) ? row_bytes(dst) : row_bytes(src);
    UINT height = dst->desc.Height < src->desc.Height ? dst->desc.Height : src->desc.Height;
    for (UINT plane = 0; plane < (is_nv12(dst) ? 2u : 1u); plane++)
        for (UINT r = 0; r < (plane ? height / 2 : height); r++)
            memcpy(dst->mem + dst_sub * dst->slice + (plane * dst->desc.Height + r) * dst->pitch,
                   src->mem + src_sub * src->slice + (plane * src->desc.Height + r) * src->pitch, width);
}

static void context_copy_region(void *context, Obj *dst, UINT dst_sub, UINT x, UINT y, UINT z, Obj *src, UINT src_sub, const void *box)
{
    copy_slice(dst, dst_sub, src, src_sub);
}

static void context_copy_resource(void *context, Obj *dst, Obj *src)
{
    for (UINT s = 0; s < dst->desc.ArraySize && s < src->desc.ArraySize; s++)
        copy_slice(dst, s, src, s);
}

static Obj *bound_target;

static void context_set_targets(void *context, UINT count, Obj **views, void *depth)
{
    if (count && views[0]) add_ref(views[0]);
    if (bound_target) release(bound_target);
    bound_target = count ? views[0] : NULL;
}

static void *context_vt[51] = {
    query_self, static_ref, static_ref,
    [7] = nop, [8] = nop, [9] = nop, [10] = nop, [11] = nop, [13] = nop,
    [14] = context_map, [15] = nop, [17] = nop, [24] = nop, [33] = context_set_targets, [35] = nop, [44] = nop,
    [46] = context_copy_region, [47] = context_copy_resource, [50] = nop,
};
static Obj context = { context_vt };

HRESULT D3D11CreateDevice(void *adapter, int driver_type, void *software, UINT flags, const UINT *levels, UINT level_count,
                          UINT sdk_version, void **device_out, UINT *level_out, void **context_out)
{
    if (device_out) *device_out = &device;
    if (level_out) *level_out = level_count ? levels[0] : 0xb000;
    if (context_out) *context_out = &context;
    return 0;
}

/* ---------- Shader compiler ---------- */

static void *blob_get_pointer(Obj *blob) { return blob->mem; }
static size_t blob_get_size(Obj *blob) { return blob->slice; }
static void *blob_vt[5] = { query_self, add_ref, release, blob_get_pointer, blob_get_size };

HRESULT D3DCompile(const void *source, size_t size, const char *name, const void *defines, void *include,
                   const char *entry, const char *target, UINT flags1, UINT flags2, void **code, void **errors)
{
    Obj *blob = new_obj(blob_vt);
    blob->slice = size;
    blob->mem = malloc(size);
    memcpy(blob->mem, source, size);
    if (errors) *errors = NULL;
    return created(blob, code);
}
