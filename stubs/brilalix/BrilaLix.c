/*
 * Stand-in for the BrilaLix product (a host program that is not rebuilt here).
 * A native program whose file name is BrilaLix, so that the troubleshooter finds it by name.
 * It serves the product's partner server on 127.0.0.1:<port> (the PartnerServerPort registry value):
 *   /isGMVisible, /isAppDisplayed   answer {"success": true|false} from the state below
 *   /set?gm=0|1&app=0|1             sets that state (both true at start)
 *   /post?msg=1088                  posts window message 1088 (or 1089, 1090) as the frontend does,
 *                                   to the window titled "BrilaLix Troubleshooter"
 * Usage: BrilaLix <port>
 */
#include <X11/Xlib.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define TROUBLESHOOTER_TITLE "BrilaLix Troubleshooter"

static int gm_visible = 1, app_displayed = 1;

/* Mono's X11 driver takes a ClientMessage of type _SWF_PostMessageAtom on the form's
 * top-level window as a posted message: l[0] the form's handle (the first child window),
 * l[1] the message, l[2] wParam, l[3] lParam. */
static int post_message(long msg)
{
    Display *dpy = XOpenDisplay(NULL);
    Window root_ret, parent, *children, *inner, target = 0, handle = 0;
    unsigned int n, m, i;
    int ok = 0;
    if (!dpy)
        return 0;
    if (XQueryTree(dpy, DefaultRootWindow(dpy), &root_ret, &parent, &children, &n)) {
        for (i = 0; i < n && !target; i++) {
            char *name = NULL;
            if (XFetchName(dpy, children[i], &name) && name) {
                if (strcmp(name, TROUBLESHOOTER_TITLE) == 0)
                    target = children[i];
                XFree(name);
            }
        }
        XFree(children);
    }
    if (target && XQueryTree(dpy, target, &root_ret, &parent, &inner, &m)) {
        if (m > 0)
            handle = inner[0];
        XFree(inner);
    }
    if (handle) {
        XEvent ev;
        memset(&ev, 0, sizeof ev);
        ev.xclient.type = ClientMessage;
        ev.xclient.window = target;
        ev.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
        ev.xclient.format = 32;
        ev.xclient.data.l[0] = (long)handle;
        ev.xclient.data.l[1] = msg;
        ok = XSendEvent(dpy, target, False, 0, &ev) != 0;
        XFlush(dpy);
    }
    XCloseDisplay(dpy);
    return ok;
}

static const char *query_value(const char *req, const char *key)
{
    char pat[16];
    const char *p;
    snprintf(pat, sizeof pat, "%s=", key);
    p = strstr(req, pat);
    return p ? p + strlen(pat) : NULL;
}

int main(int argc, char **argv)
{
    struct sockaddr_in addr;
    int one = 1, srv = socket(AF_INET, SOCK_STREAM, 0);
    if (argc < 2) {
        fprintf(stderr, "usage: BrilaLix <port>\n");
        return 2;
    }
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons(atoi(argv[1]));
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    setsockopt(srv, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (bind(srv, (struct sockaddr *)&addr, sizeof addr) < 0 || listen(srv, 16) < 0) {
        perror("BrilaLix");
        return 1;
    }
    for (;;) {
        char req[4096], body[64], resp[256];
        const char *v;
        int success = 0, len, c = accept(srv, NULL, NULL);
        if (c < 0)
            continue;
        len = read(c, req, sizeof req - 1);
        req[len > 0 ? len : 0] = 0;
        if (strstr(req, " /isGMVisible"))
            success = gm_visible;
        else if (strstr(req, " /isAppDisplayed"))
            success = app_displayed;
        else if (strstr(req, " /set?")) {
            if ((v = query_value(req, "gm")))
                gm_visible = *v == '1';
            if ((v = query_value(req, "app")))
                app_displayed = *v == '1';
            success = 1;
        } else if ((v = query_value(req, " /post?msg")))
            success = post_message(atol(v));
        snprintf(body, sizeof body, "{\"success\": %s}", success ? "true" : "false");
        len = snprintf(resp, sizeof resp, "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\n"
                       "Content-Length: %d\r\nConnection: close\r\n\r\n%s", (int)strlen(body), body);
        write(c, resp, len);
        close(c);
    }
}
