"""Stand-in for the RiperLab engine, which is not part of this repository.

It speaks the window's protocol (one JSON object a line on stdin and stdout) and keeps a real queue,
but fetches a link with a plain HTTP GET only: no viewer capture, no site API, no rigging and no
previews. Models are converted with the assimp command. Python 3 standard library only.
"""
import argparse
import json
import os
import shutil
import subprocess
import sys
import tempfile
import threading
import urllib.error
import urllib.parse
import urllib.request
import uuid
import zipfile

MODELS = (".gltf", ".glb", ".fbx", ".dae", ".obj", ".stl", ".ply", ".3mf", ".mview")
TARGETS = {"gltf": ((".gltf", ".glb"), ".glb"), "fbx": ((".fbx",), ".fbx"), "dae": ((".dae",), ".dae")}


class Cancelled(Exception):
    pass


class Service:
    def __init__(self, data):
        self.data = data
        self.path = os.path.join(data, "queue.json")
        self.lock = threading.RLock()
        self.output = threading.Lock()
        self.settings = {"concurrency": 4, "destination": os.path.join(data, "models")}
        self.jobs = {}
        self.stops = {}
        self.paused = True
        try:
            with open(self.path, encoding="utf-8") as handle:
                saved = json.load(handle)
            self.settings.update(saved["settings"])
            for job in saved["jobs"]:
                if job["state"] in ("running", "cancelling"):
                    job["state"] = "interrupted"
                self.jobs[job["id"]] = job
        except (OSError, ValueError, KeyError, TypeError):
            pass

    def emit(self, message):
        with self.output:
            sys.stdout.write(json.dumps(message) + "\n")
            sys.stdout.flush()

    def notice(self, message):
        """A command refused, or a save that failed: message is a catalog key of the window."""
        self.emit({"type": "notice", "message": message})

    def save(self):
        with self.lock:
            try:
                with open(self.path + ".tmp", "w", encoding="utf-8") as handle:
                    json.dump({"settings": self.settings, "jobs": list(self.jobs.values())}, handle)
                os.replace(self.path + ".tmp", self.path)
            except OSError:
                self.notice("noticeSave")

    def snapshot(self):
        self.emit({"type": "snapshot", "jobs": list(self.jobs.values()), "settings": self.settings, "paused": self.paused})

    def settings_changed(self):
        self.emit({"type": "settings", "settings": self.settings, "paused": self.paused})
        self.save()
        self.pump()

    def update(self, job, **fields):
        with self.lock:
            job.update(fields)
            if self.jobs.get(job["id"]) is job:
                self.emit({"type": "job", "job": job})
                if "state" in fields:
                    self.save()

    def add(self, url, title, format, file=""):
        job = {"id": uuid.uuid4().hex, "url": url, "title": title, "state": "queued", "phase": "", "progress": 0,
               "bytes": 0, "error": "", "output": "", "format": format, "site": urllib.parse.urlsplit(url).hostname or "",
               "author": "", "preview": "", "file": file}
        self.jobs[job["id"]] = job
        self.update(job, state="queued")

    def pump(self):
        with self.lock:
            if self.paused:
                return
            running = sum(job["state"] in ("running", "cancelling") for job in self.jobs.values())
            for job in [job for job in self.jobs.values() if job["state"] == "queued"][:max(0, self.settings["concurrency"] - running)]:
                self.stops[job["id"]] = stop = threading.Event()
                self.update(job, state="running", phase="Préparation", progress=0, bytes=0, error="", output="")
                threading.Thread(target=self.run, args=(job, stop), daemon=True).start()

    def run(self, job, stop):
        try:
            source = job["file"] or self.download(job, stop)
            if source:
                self.update(job, state="succeeded", phase="Publication du dossier", progress=1, output=self.publish(job, source, stop))
        except Cancelled:
            self.update(job, state="cancelled")
        except TimeoutError:
            self.update(job, state="failed", error="errorTimeout")
        except (urllib.error.URLError, ConnectionError):
            self.update(job, state="failed", error="errorNetwork")
        except Exception as error:
            self.update(job, state="failed", error=str(error))
        finally:
            self.pump()

    def download(self, job, stop):
        """Returns the downloaded file, or "" when the link is a web page: the job then needs its model file."""
        self.update(job, phase="Téléchargement")
        request = urllib.request.Request(job["url"], headers={"User-Agent": "RiperLab"})
        with urllib.request.urlopen(request, timeout=60) as response:
            if "text/html" in response.headers.get("Content-Type", ""):
                self.update(job, state="source", phase="")
                return ""
            length = int(response.headers.get("Content-Length") or 0)
            folder = os.path.join(self.data, "downloads")
            os.makedirs(folder, exist_ok=True)
            path = os.path.join(folder, job["id"] + "-" + (os.path.basename(urllib.parse.urlsplit(job["url"]).path) or "model"))
            try:
                with open(path, "wb") as handle:
                    while chunk := response.read(256 * 1024):
                        if stop.is_set():
                            raise Cancelled()
                        handle.write(chunk)
                        count = job["bytes"] + len(chunk)
                        self.update(job, bytes=count, progress=min(count / length, 1) if length else 0)
            except BaseException:
                os.remove(path)
                raise
        return path

    def publish(self, job, source, stop):
        """Puts the model, converted where its format asks for it, into a new folder under the destination."""
        work = tempfile.mkdtemp(dir=self.data)
        contents = os.path.join(work, "model")
        try:
            os.mkdir(contents)
            if zipfile.is_zipfile(source):
                with zipfile.ZipFile(source) as archive:
                    archive.extractall(contents)
            else:
                shutil.copy(source, os.path.join(contents, os.path.basename(source).removeprefix(job["id"] + "-")))
            found = sorted(os.path.join(root, name) for root, _, names in os.walk(contents) for name in names)
            models = [model for model in found if model.lower().endswith(MODELS)] or found
            kept, extension = TARGETS.get(job["format"], ((), ""))
            if extension and not any(model.lower().endswith(kept) for model in models):
                if not models:
                    raise ValueError("errorFormat")
                self.update(job, phase="Conversion glTF et rig")
                target = os.path.join(work, "converted", os.path.splitext(os.path.basename(models[0]))[0] + extension)
                os.mkdir(os.path.dirname(target))
                try:
                    failed = subprocess.run(["assimp", "export", models[0], target], capture_output=True, stdin=subprocess.DEVNULL, timeout=600).returncode
                except (OSError, subprocess.SubprocessError):
                    failed = True
                if failed or not os.path.isfile(target):
                    raise ValueError("errorFormat")
                contents = os.path.dirname(target)
            if stop.is_set():
                raise Cancelled()
            self.update(job, phase="Publication du dossier")
            name = "".join("_" if character in '<>:"/\\|?*' or ord(character) < 32 else character for character in job["title"]).strip(" .") or "model"
            folder, number = os.path.join(self.settings["destination"], name), 1
            while os.path.exists(folder):
                number += 1
                folder = os.path.join(self.settings["destination"], f"{name} ({number})")
            os.makedirs(self.settings["destination"], exist_ok=True)
            shutil.move(contents, folder)
            return folder
        finally:
            shutil.rmtree(work, ignore_errors=True)
            if source != job["file"]:
                os.remove(source)

    def handle(self, command):
        name = command.get("command")
        job = self.jobs.get(command.get("id") or "")
        if name == "add":
            links = command["links"]
            if len(links) > 1000:
                return self.notice("tooMany")
            for link in links:
                parts = urllib.parse.urlsplit(link)
                if parts.scheme not in ("http", "https") or not parts.hostname:
                    self.notice("noticeLinks")
                    continue
                self.add(link, os.path.splitext(os.path.basename(parts.path.rstrip("/")))[0] or parts.hostname, command["format"])
        elif name == "import_file":
            if job and job["state"] == "source":
                self.update(job, file=command["file"], format=command["format"], state="queued")
            elif not job:
                self.add("", os.path.splitext(os.path.basename(command["file"]))[0], command["format"], command["file"])
        elif name in ("start", "pause"):
            self.paused = name == "pause"
            return self.settings_changed()
        elif name == "retry":
            if job and job["state"] in ("failed", "cancelled", "interrupted"):
                self.update(job, state="queued", error="")
        elif name == "retry_failed":
            for job in list(self.jobs.values()):
                if job["state"] == "failed":
                    self.update(job, state="queued", error="")
        elif name == "cancel":
            if job and job["state"] in ("queued", "interrupted"):
                self.update(job, state="cancelled")
            elif job and job["state"] == "running":
                self.update(job, state="cancelling")
                self.stops[job["id"]].set()
        elif name in ("clear", "clear_completed"):
            for job in list(self.jobs.values()):
                if name == "clear" or job["state"] == "succeeded":
                    self.stops.get(job["id"], threading.Event()).set()
                    del self.jobs[job["id"]]
            self.snapshot()
            self.save()
        elif name == "settings":
            destination = command["destination"]
            try:
                if not os.path.isabs(destination):
                    raise OSError(destination)
                os.makedirs(destination, exist_ok=True)
                self.settings["destination"] = destination
            except OSError:
                self.notice("destination")
            self.settings["concurrency"] = min(max(int(command["concurrency"]), 1), 10)
            return self.settings_changed()
        elif name == "shutdown":
            self.save()
            os._exit(0)
        else:
            return self.notice("unknownError")
        self.pump()


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--root", required=True)
    parser.add_argument("--data", required=True)
    arguments = parser.parse_args()
    sys.stdin.reconfigure(encoding="utf-8")
    try:
        os.makedirs(arguments.data, exist_ok=True)
    except OSError:
        print(json.dumps({"type": "fatal", "message": "noticeSave"}), flush=True)
        return
    service = Service(arguments.data)
    service.snapshot()
    for line in sys.stdin:
        with service.lock:
            try:
                service.handle(json.loads(line))
            except (ValueError, KeyError, TypeError, AttributeError):
                service.notice("unknownError")
    service.save()


if __name__ == "__main__":
    main()
