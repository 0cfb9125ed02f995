/*
 * Stand-in for the Windows user32.dll calls that run here (built as libuser32.so and libUser32.so):
 * a plain OS with no device notifications of its own; the calls succeed and do nothing else.
 */
#include <stdint.h>

static int registrations;

void *RegisterDeviceNotificationW(void *recipient, void *filter, uint32_t flags)
{
	return recipient && filter ? (void *)(intptr_t)++registrations : 0;
}

int UnregisterDeviceNotification(void *handle)
{
	return handle != 0;
}
