/*
 * Stand-in for the True Through native runtime (the TT_* exports of openvr_api). It keeps each slot's
 * last depth terms that it checks (0 mono, 1 left, 2 right). A render event sets its slot's eye code:
 * 1 while the bridge is enabled and the slot has reversed-Z depth terms and a positive scale, else 0.
 * Handing out the render event starts the bridge, with no eye event yet (-1).
 */
static struct { float p23, scale; } slots[3];
static int enabled, codes[2] = { -1, -1 };

static void render_event(int eventId)
{
    int slot = eventId - 21588;
    if (slot < 0 || slot > 2) return;
    int code = enabled && slots[slot].p23 > 0 && slots[slot].scale > 0;
    if (slot != 2) codes[0] = code;
    if (slot != 1) codes[1] = code;
}

void *TT_GetDepthRenderEvent(void)
{
    enabled = 1;
    codes[0] = codes[1] = -1;
    return (void *)render_event;
}

void TT_SetDepthMetadata(float p22, float p23, float scale, int frame, int slot)
{
    if (slot >= 0 && slot <= 2) { slots[slot].p23 = p23; slots[slot].scale = scale; }
}

void TT_DisableDepthBridge(void)
{
    enabled = 0;
    codes[0] = codes[1] = 0;
}

int TT_GetDepthStatus(int eye)
{
    return eye == 0 || eye == 1 ? codes[eye] : -1;
}
