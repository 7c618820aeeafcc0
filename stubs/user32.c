/*
 * Stand-in for Win32's user32.dll on Linux: GetFocus and nothing more. Mono loads
 * it as libuser32.so from the folder of the assembly that declares the P/Invoke.
 *
 * Mono's Windows Forms keeps the keyboard focus itself, in its internal XplatUI
 * class, so this asks XplatUI.GetFocus() through the embedding API that the mono
 * executable exports; the process resolves these symbols, nothing links a mono
 * library.
 */
#include <stddef.h>

typedef struct _MonoImage MonoImage;
typedef struct _MonoClass MonoClass;
typedef struct _MonoMethod MonoMethod;
typedef struct _MonoObject MonoObject;

extern MonoImage *mono_image_loaded(const char *name);
extern MonoClass *mono_class_from_name(MonoImage *image, const char *name_space, const char *name);
extern MonoMethod *mono_class_get_method_from_name(MonoClass *klass, const char *name, int param_count);
extern MonoObject *mono_runtime_invoke(MonoMethod *method, void *obj, void **params, MonoObject **exc);
extern void *mono_object_unbox(MonoObject *obj);

/* The handle of the focused window, or NULL when Windows Forms is not loaded or nothing has the focus. */
void *GetFocus(void)
{
    MonoImage *image = mono_image_loaded("System.Windows.Forms");
    if (!image)
        return NULL;
    MonoClass *klass = mono_class_from_name(image, "System.Windows.Forms", "XplatUI");
    MonoMethod *method = klass ? mono_class_get_method_from_name(klass, "GetFocus", 0) : NULL;
    if (!method)
        return NULL;
    MonoObject *exception = NULL;
    MonoObject *handle = mono_runtime_invoke(method, NULL, NULL, &exception);
    if (exception || !handle)
        return NULL;
    return *(void **)mono_object_unbox(handle);
}
