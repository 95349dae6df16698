/* Stands in for user32.dll: GetSystemMetrics. This machine has only its console session, so
 * SM_REMOTESESSION (0x1000) is 0, "not remote"; it has no display either, and Windows answers 0 for
 * a metric it does not have. */
#include "winnative.h"

int GetSystemMetrics(int index)
{
    (void)index;
    return 0;
}
