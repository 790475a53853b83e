# TGT_RENPY_HOOK_VERSION=5
# Text hook of the translator on this computer: sends the game's dialogue and menu captions
# to its listener on 127.0.0.1. Written and removed by the translator; safe to delete.

init -999 python:
    import hashlib, json, os, threading, time
    try:
        import urllib.request as tgt_urlreq
        import queue as tgt_queuemod
    except ImportError:
        import urllib2 as tgt_urlreq
        import Queue as tgt_queuemod

    TGT_URL = "http://127.0.0.1:TGT_PORT_PLACEHOLDER/hook/renpy"
    TGT_TOKEN = "TGT_TOKEN_PLACEHOLDER"
    TGT_LOG = os.path.join(config.gamedir, "tgt_text_hook_runtime.log")
    tgt_queue = tgt_queuemod.Queue()

    def tgt_log(event, detail=""):
        try:
            with open(TGT_LOG, "a") as f:
                f.write("%s %s %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), event, detail))
        except Exception:
            pass

    def tgt_post(payload):
        req = tgt_urlreq.Request(TGT_URL, json.dumps(payload).encode("utf-8"),
                                 {"Content-Type": "application/json", "X-TGT-Token": TGT_TOKEN})
        tgt_urlreq.urlopen(req, timeout=3).close()

    def tgt_send(kind, text, speaker=None):
        text = (text or "").strip()
        if not text:
            return
        key = "%s\n%s\n%s" % (kind, speaker or "", text)
        tgt_queue.put({"kind": kind, "text": text, "speaker": speaker, "timestamp": int(time.time() * 1000),
                       "textHash": hashlib.sha1(key.encode("utf-8")).hexdigest()})

    def tgt_sender():
        while True:
            item = tgt_queue.get()
            for attempt in (1, 2, 3):
                try:
                    tgt_post(item)
                    break
                except Exception as e:
                    tgt_log("post_failed", "attempt=%d kind=%s %s" % (attempt, item["kind"], e))
                    time.sleep(0.5)

    def tgt_heartbeat():
        while True:
            try:
                tgt_post({"kind": "heartbeat", "text": "renpy %s tgt_text_hook v5" % renpy.version_only,
                          "timestamp": int(time.time() * 1000)})
                wait = 5
            except Exception as e:
                tgt_log("heartbeat_failed", str(e))
                tgt_log("heartbeat_retry_scheduled", "in=2s")
                wait = 2
            time.sleep(wait)

    def tgt_speaker(who):
        if who is None or isinstance(who, (str, type(u""))):
            return who
        return getattr(who, "name", None)

    tgt_say_original = renpy.exports.say
    def tgt_say(who, what, *args, **kwargs):
        try:
            tgt_send("dialogue", renpy.substitute(what), tgt_speaker(who))
        except Exception as e:
            tgt_log("say_hook_failed", str(e))
        return tgt_say_original(who, what, *args, **kwargs)
    renpy.exports.say = renpy.say = tgt_say

    tgt_menu_original = renpy.exports.display_menu
    def tgt_display_menu(items, *args, **kwargs):
        try:
            for caption, value in items:
                tgt_send("menu_choice", renpy.substitute(caption))
        except Exception as e:
            tgt_log("menu_hook_failed", str(e))
        return tgt_menu_original(items, *args, **kwargs)
    renpy.exports.display_menu = renpy.display_menu = tgt_display_menu

    for tgt_target in (tgt_sender, tgt_heartbeat):
        tgt_thread = threading.Thread(target=tgt_target, name=tgt_target.__name__)
        tgt_thread.daemon = True
        tgt_thread.start()
    tgt_log("hook_loaded", "version=5 url=%s" % TGT_URL)
