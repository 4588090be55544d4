# Stand-in for the console program the window drives. The real one is not part of this project and
# commands a Windows machine; this one was written from the window's Door.cs, Models.cs, Catalog.cs and
# Checker.cs alone. It does small real work on the folders and files it is given, so every answer comes
# from the input. Python 3, standard library only.
import argparse, atexit, base64, datetime, fnmatch, hashlib, hmac, json, os, shutil, sys, time
from pathlib import Path

ROOT = Path(__file__).resolve().parent.parent
DIRS = {name: ROOT / name for name in ("input", "output", "backup", "logs", "report", "workspace", "config")}
SWITCH = DIRS["workspace"] / "demo_switch.json"
RUNNING = DIRS["workspace"] / "tool_version.txt"
SMB = DIRS["config"] / "smb_logins.json"
LANG, COLOURS, CANCEL = "ru", False, ""


def t(ru, en, *args):
    return (ru if LANG == "ru" else en).format(*args)


# ---- the catalogue ------------------------------------------------------------------------------

def f(id, kind, en, ru, **more):
    return {"id": id, "kind": kind, "label": en, "label_ru": ru, **more}


def o(value, en, ru=None, **more):
    return {"value": value, "label": en, "label_ru": ru or en, **more}


def op(id, en, ru, about, about_ru, icon, tone="", fields=(), **more):
    return {"id": id, "title": en, "title_ru": ru, "description": about, "description_ru": about_ru,
            "tooltip": about, "tooltip_ru": about_ru, "icon": icon, "tone": tone, "runs": True,
            "fields": list(fields), **more}


def card(id, en, ru, ops, **more):
    """A card; its About line is its first operation's description."""
    return {"id": id, "title": en, "title_ru": ru, "about": ops[0]["description"], "about_ru": ops[0]["description_ru"],
            "operations": ops, **more}


PATTERN = f("pattern", "text", "Name mask", "Маска имён", default="*", placeholder="*.txt", placeholder_ru="*.txt",
            hint="Only files whose name fits.", hint_ru="Только подходящие файлы.")
VERSIONS = ["2.1.0", "2.0.3", "1.9.0"]


def running_version():
    return RUNNING.read_text(encoding="utf-8").strip() if RUNNING.exists() else "2.0.3"


def catalogue():
    now = running_version()
    newest = VERSIONS[0]
    versions = [o("tool-" + v, "Tool " + v, "Tool " + v, installer_id=f"tool-{v}-setup.exe", portable_id=f"tool-{v}.zip",
                  newest=newest, **({"running": v, "behind": v != newest} if v == now else {})) for v in VERSIONS]
    archivers, editors = dict(group="Archivers", group_ru="Архиваторы"), dict(group="Editors", group_ru="Редакторы")
    tools = [o("zip", "Zip", installer=True, archive=True, **archivers), o("tar", "Tar", archive=True, **archivers),
             o("notepad", "Notepad", "Блокнот", installer=True, page=True, **editors),
             o("hexed", "Hex editor", "Hex-редактор", page=True, **editors)]
    report = [
        f("include", "checkboxes", "Columns", "Столбцы", min_selected=1, default=["size"],
          options=[o("size", "Size", "Размер"), o("mtime", "Changed", "Изменён"), o("sha256", "SHA-256")]),
        f("format", "tabs", "Format", "Формат", default="text",
          options=[o("text", "Text", "Текст"), o("csv", "CSV"), o("json", "JSON")]),
        f("csv_separator", "select", "Separator", "Разделитель", depends_on=["format"], visible_when={"format": "csv"},
          options=[o(";", "Semicolon", "Точка с запятой"), o(",", "Comma", "Запятая"), o("tab", "Tab", "Табуляция")]),
        f("report_name", "text", "Report name", "Имя отчёта", default="folder-report", group="output"),
        f("notes", "textarea", "Notes", "Заметки", rows=3, group="output"),
        f("depth", "number", "Depth", "Глубина", default=3, min=0, max=10, step=1, advanced=True)]
    copy = [
        f("copy_profile", "profile_buttons", "Profile", "Профиль", presets=[
            {"id": "mirror", "label": "Mirror", "label_ru": "Зеркало", "values": {"mode": "all", "overwrite": True}},
            {"id": "texts", "label": "Texts only", "label_ru": "Только тексты", "values": {"pattern": "*.txt"},
             "pick": {"files": "readme.txt"}}]),
        PATTERN,
        f("mode", "radio", "Copy", "Копировать", default="all", group="options",
          options=[o("all", "Everything", "Всё"), o("newer", "Newer only", "Только новее")]),
        f("overwrite", "checkbox", "Overwrite", "Перезаписывать", default=False, hidden_when={"mode": "newer"}),
        f("files", "checkboxes", "Files", "Файлы", options_source="source_files", cache_seconds=30, depends_on=["pattern"],
          hint="Nothing ticked: every file that fits the mask.", hint_ru="Ничего не отмечено: все файлы по маске.")]
    years = [o(y, str(y)) for y in range(1800, 2101)]
    n_report = op("folder_report", "Folder report", "Отчёт о папке", "Writes a report of the source folder into report/.",
                  "Пишет отчёт о папке-источнике в report/.", "file-text", form="report")
    n_hash = op("hash_files", "SHA-256", "SHA-256", "Prints the SHA-256 of the source's files.",
                "Печатает SHA-256 файлов источника.", "hash", fields=[
                    PATTERN,
                    f("only_ext", "multiselect", "Extensions", "Расширения", hint="None: every file.", hint_ru="Пусто: все файлы.",
                      options=[o(e, e) for e in (".txt", ".md", ".csv", ".json", ".log", ".py", ".bin")]),
                    f("upper", "checkbox", "Upper case", "Заглавными", default=False, group="format")])
    files = {"id": "files", "title": "Files", "title_ru": "Файлы", "icon": "folder", "about": "Work on the folders.",
             "about_ru": "Работа с папками.", "pages": [
        {"id": "copy", "title": "Copy", "title_ru": "Копирование", "icon": "copy", "source": True,
         "about": "Copy and clean folders.", "about_ru": "Копирование и очистка папок.", "cards": [
            card("copy_card", "Copy", "Копирование", [
                op("copy_files", "Copy", "Копировать", "Copies the source's files into the target, each one logged.",
                   "Копирует файлы источника в назначение, каждый в журнал.", "copy", "dev", copy)],
                 block="Transfer", block_ru="Перенос",
                 guests=[dict(n_report, place_title="Report after copying", place_title_ru="Отчёт после копии",
                              place_icon="file-text", place_tone="gold")]),
            card("clear_card", "Empty the target", "Очистка назначения", [
                op("clear_target", "Empty target", "Очистить назначение", "Empties the target folder.",
                   "Очищает папку назначения.", "trash", "video", kind="dangerous", fields=[
                       f("keep_backup", "checkbox", "Keep a backup", "Оставить копию", default=True),
                       f("backup_name", "text", "Backup name", "Имя копии", visible_when={"keep_backup": True}, default="cleared"),
                       f("backup_folder", "folder", "Backup folder", "Папка копий", visible_when={"keep_backup": True},
                         hint="Empty: backup/ of the program.", hint_ru="Пусто: backup/ программы."),
                       f("no_backup", "info_badges", "", "", hidden_when={"keep_backup": True},
                         options=[o("gone", "Files will be deleted", "Файлы будут удалены", tone="video")])])],
                 block="Cleanup", block_ru="Очистка")]},
        {"id": "check", "title": "Inspect", "title_ru": "Проверка", "icon": "search", "source": True,
         "about": "Reports, sums and stamps.", "about_ru": "Отчёты, суммы и метки.", "cards": [
            card("inspect_card", "Inspect", "Проверка", [n_report, n_hash], kind="pick",
                 about="Pick what to read.", about_ru="Выберите, что прочесть.", block="Reading", block_ru="Чтение"),
            card("stamp_card", "Stamp", "Метка", [
                op("make_stamp", "Make stamp", "Сделать метку", "Computes a stamp from the prefix, year, file and source.",
                   "Считает метку из префикса, года, файла и источника.", "stamp", "gold", [
                       f("prefix", "text", "Prefix", "Префикс", default="build"),
                       f("year", "select", "Year", "Год", view="dropdown", default=datetime.date.today().year, options=years),
                       f("stamp_file", "file", "File", "Файл", extensions=["txt", "md", "json", "csv"]),
                       f("stamp", "text", "Stamp", "Метка", full_width=True, hint="Filled in by the run.",
                         hint_ru="Заполняется запуском.")])],
                 block="Stamps", block_ru="Метки")]},
        {"id": "long", "title": "Long work", "title_ru": "Долгая работа", "icon": "clock",
         "about": "Runs for a while and can be stopped.", "about_ru": "Идёт долго, её можно остановить.", "cards": [
            card("long_card", "Long work", "Долгая работа", [
                op("long_task", "Run long", "Долгий запуск", "Walks through steps, reading files, until done or stopped.",
                   "Идёт по шагам, читая файлы, пока не закончит или не остановят.", "clock", "runtime", [
                       f("steps", "number", "Steps", "Шагов", default=20, min=5, max=60, step=1),
                       f("scan_path", "path", "Read from", "Читать из", hint="Empty: the source.", hint_ru="Пусто: источник.")])])]}]}
    system = {"id": "system", "title": "System", "title_ru": "Система", "icon": "settings", "about": "Switches, programs, secrets.",
              "about_ru": "Переключатели, программы, секреты.", "pages": [
        {"id": "switches", "title": "Switches", "title_ru": "Переключатели", "icon": "power", "state": True,
         "about": "A switch kept in workspace/.", "about_ru": "Переключатель в workspace/.", "cards": [
            card("switch_card", "Demo switch", "Демо-переключатель", [
                op("demo_switch", "Apply", "Применить", "Sets the switch as the form says.", "Ставит переключатель как в форме.",
                   "power", "security", [
                       f("switch_profile", "profile_buttons", "Profile", "Профиль", presets=[
                           {"id": "on", "label": "Switched on", "label_ru": "Включено", "toggle": {"demo_switch": True},
                            "values": {"switch_reason": "profile"}},
                           {"id": "quiet", "label": "Quiet reason", "label_ru": "Тихая причина", "values": {"switch_reason": "quiet"}}]),
                       f("demo_switch", "checkbox", "Switch on", "Включить", default=False),
                       f("switch_reason", "text", "Reason", "Причина", default="")]),
                op("switch_on", "Switch on", "Включить", "Turns the switch on.", "Включает переключатель.", "power", "latest", direct=True),
                op("switch_off", "Switch off", "Выключить", "Turns the switch off.", "Выключает переключатель.", "power-off", direct=True)],
                 state="demo_switch")]},
        {"id": "apps", "title": "Programs", "title_ru": "Программы", "icon": "package",
         "about": "Stand-in downloads into the target.", "about_ru": "Условные загрузки в назначение.", "cards": [
            card("tools_card", "Tools", "Инструменты", [
                op("get_tools", "Get tools", "Получить", "Writes the ticked tools into the target.", "Пишет отмеченные в назначение.",
                   "download", "dev", [
                       f("tool_sets", "toggle_buttons", "Sets", "Наборы", target="tools", options=[
                           o("archivers", "Archivers", "Архиваторы", apps=["zip", "tar"]),
                           o("editors", "Editors", "Редакторы", apps=["notepad", "hexed"])]),
                       f("tools", "checkboxes", "Tools", "Инструменты", group_blocks=True, options=tools)])],
                 block="Downloads", block_ru="Загрузки"),
            card("versions_card", "Versions", "Версии", [
                op("get_versions", "Install", "Установить", "Writes the ticked versions' installers into the target.",
                   "Пишет установщики отмеченных версий в назначение.", "download", "latest", [
                       f("versions", "checkboxes", "Versions", "Версии", card_actions="vendor", options=versions),
                       f("download_to", "folder", "Download to", "Куда скачать", route="target")])],
                 block="Downloads", block_ru="Загрузки")]},
        {"id": "secure", "title": "Secrets and network", "title_ru": "Секреты и сеть", "icon": "key",
         "about": "Sealed export, share maps.", "about_ru": "Запечатанный экспорт, карты ресурсов.", "cards": [
            card("export_card", "Secret export", "Экспорт секретов", [
                op("export_secrets", "Export", "Экспорт", "Writes a sealed export into the target.",
                   "Пишет запечатанный экспорт в назначение.", "key", "security", risk_level="secret_export", fields=[
                       f("password", "password", "Password", "Пароль"),
                       f("secret_name", "text", "Name", "Имя", default="export"),
                       f("readme", "markdown_editor", "Read me", "Пояснение", rows=4, default="# Export\n")])]),
            card("share_card", "Share map", "Карта ресурса", [
                op("share_map", "Write map", "Записать карту", "Writes map-<computer>.cmd into the target.",
                   "Пишет map-<компьютер>.cmd в назначение.", "network", "network", [
                       f("login", "smb_login_cache", "Login", "Вход"),
                       f("share", "text", "Share", "Ресурс", default="public")])])]}]}
    paths = {k: str(v) for k, v in DIRS.items()}
    return {
        "version": version(), "paths": dict(paths, root=str(ROOT)),
        "layout": {"sections": [files, system], "shared": ["pattern"],
                   "service": [op("self_test", "Self test", "Самопроверка", "Checks the program's folders.", "Проверяет папки программы.", "check"),
                               op("clean_logs", "Clean logs", "Очистить журналы", "Deletes logs/*.log.", "Удаляет logs/*.log.", "trash")],
                   "folders": [op("sample_files", "Sample files", "Примеры файлов", "Writes three sample files into the source.",
                                  "Пишет три файла-примера в источник.", "file-plus"),
                               op("folder_sizes", "Sizes", "Размеры", "Counts the files of source and target.",
                                  "Считает файлы источника и назначения.", "bar-chart")]},
        "card_operations": [op(id, en, ru, en, ru, icon, fields=[{"id": "files", "kind": "checkboxes"}]) for id, en, ru, icon in
                            (("vendor_download", "Download", "Скачать", "file-down"), ("vendor_link", "Link", "Ссылка", "external-link"))],
        "forms": {"report": report}}


def version():
    try:
        return json.loads((DIRS["config"] / "version.json").read_text(encoding="utf-8"))["version"]
    except (OSError, ValueError, KeyError):
        return ""


def nodes(described):
    lay = described["layout"]
    found = {}
    for s in lay["sections"]:
        for p in s["pages"]:
            for c in p["cards"]:
                for n in c["operations"] + c.get("guests", []):
                    found[n["id"]] = dict(n, fields=n["fields"] or described["forms"].get(n.get("form", ""), []))
    for n in lay["service"] + lay["folders"] + described["card_operations"]:
        found[n["id"]] = n
    return found


# ---- plumbing -----------------------------------------------------------------------------------

class Fail(Exception):
    code = 1


class Usage(Fail):
    code = 2


class Stopped(Exception):
    pass


def answer(obj, code=0):
    print(json.dumps(obj, ensure_ascii=False))
    sys.exit(code)


def event(kind, value):
    print("::devops::" + json.dumps({kind: value}, ensure_ascii=False))


def say(tag, text):
    mark = "[" + tag + "]"
    if COLOURS:
        mark = "\x1b[%sm%s\x1b[0m" % ({"OK": "32", "WARN": "33", "ERROR": "31"}[tag], mark)
    print(mark, text)


def point():
    """A safe point: the run stops here when the window has asked it to."""
    if CANCEL and os.path.exists(CANCEL):
        raise Stopped()


def params(path):
    if not path or not os.path.exists(path):
        return {}
    try:
        with open(path, encoding="utf-8-sig") as file:
            data = json.load(file)
    except (OSError, ValueError) as error:
        raise Usage(t("файл значений не читается: {}", "the values file cannot be read: {}", error))
    if not isinstance(data, dict):
        raise Usage(t("файл значений — не объект", "the values file is not an object"))
    return data


def folders(a):
    return Path(a.source) if a.source else DIRS["input"], Path(a.target) if a.target else DIRS["output"]


def walk(folder, pattern="*", depth=99):
    for base, subs, names in os.walk(folder):
        level = len(Path(base).relative_to(folder).parts)
        if level >= depth:
            subs[:] = []
        for name in sorted(names):
            if fnmatch.fnmatch(name, pattern or "*"):
                yield Path(base) / name
        subs.sort()


def sha(path):
    digest = hashlib.sha256()
    with open(path, "rb") as file:
        for block in iter(lambda: file.read(65536), b""):
            digest.update(block)
    return digest.hexdigest()


def name(node):
    return node["title_ru"] if LANG == "ru" else node["title"]


def need_source(src):
    if not src.is_dir():
        raise Fail(t("нет папки-источника: {}", "no source folder: {}", src))


def stamp():
    return datetime.datetime.now().strftime("%Y%m%d-%H%M%S")


def switch_state():
    try:
        return json.loads(SWITCH.read_text(encoding="utf-8"))
    except (OSError, ValueError):
        return {"on": False, "since": ""}


def set_switch(on, why):
    SWITCH.write_text(json.dumps({"on": on, "since": datetime.datetime.now().isoformat(timespec="seconds"), "why": why}),
                      encoding="utf-8")
    return t("переключатель {}", "switch {}", t("включён", "on") if on else t("выключен", "off"))


def ticked(p, key):
    if not p.get(key):
        raise Usage(t("ничего не отмечено", "nothing is ticked"))
    return p[key]


def login_of(value):
    if isinstance(value, str):
        try:
            value = json.loads(value or "{}")
        except ValueError:
            value = {}
    value = value if isinstance(value, dict) else {}
    return (value.get("computer_manual") or value.get("computer") or "").strip(), (value.get("user_manual") or value.get("user") or "").strip()


# ---- the operations: each gets (source, target, values, updates), prints as it goes, returns its message ----

def copy_files(src, tgt, p, updates):
    need_source(src)
    if src.resolve() == tgt.resolve():
        raise Usage(t("источник и назначение совпадают", "source and target are the same folder"))
    chosen = set(p.get("files") or [])
    todo = [x for x in walk(src, p.get("pattern")) if not chosen or x.relative_to(src).as_posix() in chosen]
    copied = 0
    for i, path in enumerate(todo, 1):
        point()
        rel = path.relative_to(src)
        dest = tgt / rel
        if dest.exists() and (p.get("mode") == "newer" and dest.stat().st_mtime >= path.stat().st_mtime
                              or p.get("mode") != "newer" and not p.get("overwrite")):
            say("WARN", t("пропущен (уже есть): {}", "skipped (already there): {}", rel))
        else:
            dest.parent.mkdir(parents=True, exist_ok=True)
            shutil.copy2(path, dest)
            say("OK", t("скопирован: {}", "copied: {}", rel))
            copied += 1
        event("progress", round(i * 100 / len(todo)))
    return t("скопировано файлов: {} из {}", "files copied: {} of {}", copied, len(todo))


def folder_report(src, tgt, p, updates):
    need_source(src)
    cols = p.get("include") or ["size"]
    rows = []
    for path in walk(src, "*", int(p.get("depth", 3) or 0) + 1):
        point()
        st = path.stat()
        row = {"file": path.relative_to(src).as_posix()}
        if "size" in cols: row["size"] = st.st_size
        if "mtime" in cols: row["mtime"] = datetime.datetime.fromtimestamp(st.st_mtime).isoformat(timespec="seconds")
        if "sha256" in cols: row["sha256"] = sha(path)
        rows.append(row)
    form = p.get("format", "text")
    out = DIRS["report"] / "{}-{}.{}".format(p.get("report_name") or "folder-report", stamp(), {"csv": "csv", "json": "json"}.get(form, "txt"))
    keys = ["file"] + [c for c in ("size", "mtime", "sha256") if c in cols]
    if form == "json":
        text = json.dumps({"source": str(src), "notes": p.get("notes", ""), "files": rows}, ensure_ascii=False, indent=1)
    else:
        sep = {"tab": "\t", ",": ","}.get(p.get("csv_separator"), ";") if form == "csv" else "  "
        head = [] if form == "csv" else [str(src), p.get("notes", ""), ""]
        text = "\n".join(head + [sep.join(keys)] + [sep.join(str(r[k]) for k in keys) for r in rows]) + "\n"
    out.write_text(text, encoding="utf-8")
    say("OK", t("отчёт: {}", "report: {}", out))
    return t("в отчёте файлов: {}", "files in the report: {}", len(rows))


def hash_files(src, tgt, p, updates):
    need_source(src)
    exts = p.get("only_ext") or []
    count = 0
    for path in walk(src, p.get("pattern")):
        point()
        if exts and path.suffix.lower() not in exts:
            continue
        digest = sha(path)
        print((digest.upper() if p.get("upper") else digest) + "  " + path.relative_to(src).as_posix())
        count += 1
    return t("посчитано файлов: {}", "files hashed: {}", count)


def long_task(src, tgt, p, updates):
    steps = int(p.get("steps") or 20)
    place = Path(p.get("scan_path") or src)
    names = [x.name for x in walk(place, "*", 2)] if place.is_dir() else [place.name] if place.exists() else []
    for i in range(1, steps + 1):
        point()
        what = names[(i - 1) % len(names)] if names else t("пусто", "nothing")
        print("[{}/{}] {}".format(i, steps, t("шаг", "step")))
        event("activity", t("читаю {}", "reading {}", what))
        time.sleep(0.3)
        event("progress", round(i * 100 / steps))
    event("activity", "")
    return t("шагов пройдено: {}", "steps done: {}", steps)


def make_stamp(src, tgt, p, updates):
    prefix, year = str(p.get("prefix") or "build"), p.get("year") or datetime.date.today().year
    file = p.get("stamp_file") or ""
    if file and not os.path.isfile(file):
        raise Fail(t("нет файла: {}", "no such file: {}", file))
    seed = Path(file).read_bytes() if file else (prefix + str(year)).encode()
    count = sum(1 for _ in walk(src)) if src.is_dir() else 0
    updates["stamp"] = "{}-{}-{}f-{}".format(prefix, year, count, hashlib.sha256(seed).hexdigest()[:8])
    say("OK", t("метка: {}", "stamp: {}", updates["stamp"]))
    return updates["stamp"]


def clear_target(src, tgt, p, updates):
    if not tgt.is_dir():
        raise Fail(t("нет папки назначения: {}", "no target folder: {}", tgt))
    items = sorted(tgt.iterdir())
    keep = p.get("keep_backup", True)
    store = Path(p.get("backup_folder") or DIRS["backup"]) / "{}-{}".format(p.get("backup_name") or "cleared", stamp())
    for item in items:
        point()
        if keep:
            store.mkdir(parents=True, exist_ok=True)
            shutil.move(str(item), str(store / item.name))
            say("OK", t("перенесён в копию: {}", "moved to the backup: {}", item.name))
        else:
            shutil.rmtree(item) if item.is_dir() else item.unlink()
            say("WARN", t("удалён: {}", "deleted: {}", item.name))
    return t("убрано: {}", "cleared: {}", len(items)) + (" → " + str(store) if keep and items else "")


def export_secrets(src, tgt, p, updates):
    password = p.get("password") or ""
    if not password:
        raise Usage(t("нужен пароль", "a password is needed"))
    need_source(src)
    listing = [{"file": x.relative_to(src).as_posix(), "sha256": sha(x)} for x in walk(src)]
    plain = json.dumps({"readme": p.get("readme", ""), "files": listing}, ensure_ascii=False).encode()
    salt = os.urandom(16)
    key = hashlib.sha256(salt + password.encode()).digest()
    stream = b"".join(hashlib.sha256(key + n.to_bytes(8, "big")).digest() for n in range(len(plain) // 32 + 1))
    sealed = bytes(a ^ b for a, b in zip(plain, stream))
    tgt.mkdir(parents=True, exist_ok=True)
    out = tgt / ((p.get("secret_name") or "export") + ".sealed.json")
    out.write_text(json.dumps({"salt": salt.hex(), "check": hmac.new(key, plain, "sha256").hexdigest(),
                               "data": base64.b64encode(sealed).decode()}), encoding="utf-8")
    say("OK", t("экспорт записан: {}", "export written: {}", out))
    return t("в экспорте файлов: {}", "files in the export: {}", len(listing))


def share_map(src, tgt, p, updates):
    computer, user = login_of(p.get("login"))
    if not computer or not user:
        raise Usage(t("нужны компьютер и пользователь", "a computer and a user are needed"))
    tgt.mkdir(parents=True, exist_ok=True)
    out = tgt / "map-{}.cmd".format(computer)
    out.write_text("net use \\\\{}\\{} /user:{}\n".format(computer, p.get("share") or "public", user), encoding="utf-8")
    say("OK", t("записано: {}", "written: {}", out))
    return "{} @ {}".format(user, computer)


def get_tools(src, tgt, p, updates):
    chosen = ticked(p, "tools")
    tgt.mkdir(parents=True, exist_ok=True)
    for name in chosen:
        point()
        (tgt / (name + "-setup.txt")).write_text("stand-in installer of " + name + "\n", encoding="utf-8")
        say("OK", t("записан: {}", "written: {}", name + "-setup.txt"))
    return t("инструментов: {}", "tools: {}", len(chosen))


def get_versions(src, tgt, p, updates):
    chosen = [v for v in VERSIONS if "tool-" + v in ticked(p, "versions")]
    tgt.mkdir(parents=True, exist_ok=True)
    for v in chosen:
        (tgt / "tool-{}-setup.exe".format(v)).write_text("stand-in installer of Tool " + v + "\n", encoding="utf-8")
        say("OK", t("установщик записан: {}", "installer written: {}", v))
    RUNNING.write_text(chosen[0], encoding="utf-8")
    return t("работает версия {}", "version {} is running", chosen[0])


def vendor_download(src, tgt, p, updates):
    files = ticked(p, "files")
    tgt.mkdir(parents=True, exist_ok=True)
    for name in files:
        (tgt / Path(name).name).write_text("stand-in download of " + name + "\n", encoding="utf-8")
        say("OK", t("скачан: {}", "downloaded: {}", tgt / Path(name).name))
    return t("скачано: {}", "downloaded: {}", len(files))


def vendor_link(src, tgt, p, updates):
    files = ticked(p, "files")
    with open(DIRS["report"] / "links.txt", "a", encoding="utf-8") as out:
        for name in files:
            link = "https://downloads.example.invalid/tool/" + name
            print(link)
            out.write(link + "\n")
    return t("ссылки в report/links.txt", "links in report/links.txt")


def self_test(src, tgt, p, updates):
    print("Root :", ROOT)
    print("Python :", sys.version.split()[0])
    for name, path in DIRS.items():
        say("OK" if path.is_dir() else "WARN", "{}: {}".format(name, path))
    return t("папки проверены", "folders checked")


def clean_logs(src, tgt, p, updates):
    gone = list(DIRS["logs"].glob("*.log"))
    for path in gone:
        path.unlink()
        say("OK", t("удалён: {}", "deleted: {}", path.name))
    return t("удалено журналов: {}", "logs deleted: {}", len(gone))


def sample_files(src, tgt, p, updates):
    src.mkdir(parents=True, exist_ok=True)
    now = datetime.datetime.now().isoformat(timespec="seconds")
    for name, text in (("readme.txt", "Sample written " + now + "\n"), ("data.csv", "id;name\n1;one\n2;two\n"),
                       ("notes.md", "# Notes\n\n" + now + "\n")):
        (src / name).write_text(text, encoding="utf-8")
        say("OK", t("записан: {}", "written: {}", src / name))
    return t("примеры в {}", "samples in {}", src)


def folder_sizes(src, tgt, p, updates):
    for name, folder in ((t("источник", "source"), src), (t("назначение", "target"), tgt)):
        if not folder.is_dir():
            say("WARN", t("{}: нет папки {}", "{}: no folder {}", name, folder))
            continue
        found = list(walk(folder))
        say("OK", t("{}: файлов {}, байт {}", "{}: {} files, {} bytes", name, len(found), sum(x.stat().st_size for x in found)))
    return t("размеры посчитаны", "sizes counted")


WORK = {fn.__name__: fn for fn in (copy_files, folder_report, hash_files, long_task, make_stamp, clear_target, export_secrets,
                                   share_map, get_tools, get_versions, vendor_download, vendor_link, self_test, clean_logs,
                                   sample_files, folder_sizes)}
WORK.update(demo_switch=lambda src, tgt, p, u: set_switch(bool(p.get("demo_switch")), p.get("switch_reason") or "demo_switch"),
            switch_on=lambda src, tgt, p, u: set_switch(True, "switch_on"),
            switch_off=lambda src, tgt, p, u: set_switch(False, "switch_off"))


# ---- the verbs ----------------------------------------------------------------------------------

def do_run(a, node):
    # A run may change what the lists show, so their kept answers go when it ends, however it ends.
    atexit.register(shutil.rmtree, DIRS["workspace"] / "cache", ignore_errors=True)
    updates = {}
    src, tgt = folders(a)
    title = name(node)
    event("started", {"operation": a.operation, "title": title, "source": str(src), "target": str(tgt)})
    print("[1/1] " + title)
    try:
        message = WORK[a.operation](src, tgt, params(a.params), updates)
    except Stopped:
        print("===== STOPPED: " + title)
        event("finished", {"outcome": "stopped", "message": t("остановлено по просьбе", "stopped on request")})
        sys.exit(130)
    except Fail as error:
        say("ERROR", str(error))
        print("===== FAILED: " + title)
        event("finished", {"outcome": "failed", "message": str(error)})
        sys.exit(error.code)
    if updates and a.result:
        Path(a.result).write_text(json.dumps({"data": {"field_updates": updates}}, ensure_ascii=False), encoding="utf-8")
    print("===== OK: " + message)
    event("finished", {"outcome": "done", "message": message})


def do_options(a, node):
    field = next((x for x in node["fields"] if x["id"] == a.field), None)
    if field is None:
        answer({"options": [], "error": t("нет поля {}", "no field {}", a.field)}, 2)
    if not field.get("options_source"):
        answer({"options": field.get("options", [])})
    src, tgt = folders(a)
    p = params(a.params)
    key = "{}|{}".format(src, p.get("pattern", "*"))
    cache = DIRS["workspace"] / "cache" / "{}-{}.json".format(a.operation, a.field)
    try:
        kept = json.loads(cache.read_text(encoding="utf-8"))
        if not p.get("_refresh_options") and kept["key"] == key and time.time() - kept["at"] < field.get("cache_seconds", 0):
            answer({"options": kept["options"]})
    except (OSError, ValueError, KeyError):
        pass
    if not src.is_dir():
        answer({"options": [], "error": t("нет папки-источника: {}", "no source folder: {}", src)})
    found = [o(x.relative_to(src).as_posix(), x.relative_to(src).as_posix(), summary="{} B".format(x.stat().st_size),
               summary_ru="{} Б".format(x.stat().st_size)) for x in walk(src, p.get("pattern"))][:500]
    cache.parent.mkdir(exist_ok=True)
    cache.write_text(json.dumps({"key": key, "at": time.time(), "options": found}, ensure_ascii=False), encoding="utf-8")
    answer({"options": found})


def do_check(a, node):
    src, tgt = folders(a)
    p = params(a.params)
    said = {"ok": True, "error": ""}
    if a.operation in ("copy_files", "folder_report", "hash_files", "export_secrets") and not src.is_dir():
        said.update(ok=False, error=t("нет папки-источника: {}", "no source folder: {}", src))
    elif a.operation == "copy_files" and src.resolve() == tgt.resolve():
        said.update(ok=False, error=t("источник и назначение совпадают", "source and target are the same folder"))
    elif a.operation == "export_secrets" and not p.get("password"):
        said.update(ok=False, error=t("нужен пароль", "a password is needed"))
    elif a.operation == "share_map" and not all(login_of(p.get("login"))):
        said.update(ok=False, error=t("нужны компьютер и пользователь", "a computer and a user are needed"))
    elif a.operation == "clear_target":
        if not tgt.is_dir():
            said.update(ok=False, error=t("нет папки назначения: {}", "no target folder: {}", tgt))
        else:
            items = sorted(x.name for x in tgt.iterdir())
            keep = p.get("keep_backup", True)
            said.update(ask=True, title=t("Очистить папку назначения?", "Empty the target folder?"),
                        operation=name(node),
                        description=t("Всё содержимое {} будет убрано.", "Everything in {} will be removed.", tgt),
                        risk=t("Копия будет в backup/." if keep else "Файлы будут удалены без копии.",
                               "A copy is kept in backup/." if keep else "The files are deleted with no copy."),
                        impact_title=t("Затронуто объектов: {}", "Items affected: {}", len(items)),
                        notes=items[:10] + (["…"] if len(items) > 10 else []),
                        note=t("Операцию можно остановить кнопкой СТОП.", "The run can be stopped with STOP."),
                        run="cli.py run --operation clear_target --target " + str(tgt))
    answer(said)


def do_state(a):
    pages = {p["id"] for s in catalogue()["layout"]["sections"] for p in s["pages"]}
    if a.page not in pages:
        answer({"page": a.page, "error": t("нет страницы {}", "no page {}", a.page), "switches": {}}, 2)
    switches = {}
    if a.page == "switches":
        now = switch_state()
        switches["demo_switch"] = {"is": "on" if now.get("on") else "off",
                                   "detail": t("с {}", "since {}", now["since"]) if now.get("since") else t("ещё не ставился", "never set"),
                                   "pending": "", "note": now.get("why", "")}
    answer({"page": a.page, "error": "", "switches": switches})


def do_smb(a):
    try:
        records = json.loads(SMB.read_text(encoding="utf-8"))
    except (OSError, ValueError):
        records = []
    ok, error = True, ""
    if a.save is not None:
        try:
            new = json.loads(a.save)
            computer, user = str(new["computer"]).strip(), str(new["user"]).strip()
            if not computer or not user:
                raise ValueError
        except (ValueError, KeyError, TypeError):
            answer({"ok": False, "records": [], "error": t("нужны computer и user", "computer and user are needed")}, 2)
        rid = (computer + "|" + user).lower()
        records = [r for r in records if r["id"] != rid] + [{"id": rid, "computer": computer, "user": user}]
    elif a.forget is not None:
        ok = any(r["id"] == a.forget for r in records)
        records = [r for r in records if r["id"] != a.forget]
        error = "" if ok else t("запись не найдена", "no such record")
    elif a.clear:
        records = []
    SMB.write_text(json.dumps(records, ensure_ascii=False, indent=1), encoding="utf-8")
    answer({"ok": ok, "error": error, "records": [o(r, "{} @ {}".format(r["user"], r["computer"])) for r in records]})


def main():
    global LANG, COLOURS, CANCEL
    parser = argparse.ArgumentParser(prog="cli.py")
    parser.add_argument("--language", choices=["ru", "en"], default="ru")
    verbs = parser.add_subparsers(dest="verb", required=True)
    verbs.add_parser("describe")
    for name in ("options", "check", "run"):
        verb = verbs.add_parser(name)
        verb.add_argument("--operation", required=True)
        verb.add_argument("--source")
        verb.add_argument("--target")
        verb.add_argument("--params")
        if name == "options":
            verb.add_argument("--field", required=True)
        if name == "run":
            verb.add_argument("--result")
            verb.add_argument("--cancel-file")
            verb.add_argument("--colours", action="store_true")
    verbs.add_parser("state").add_argument("--page", required=True)
    smb = verbs.add_parser("smb").add_mutually_exclusive_group()
    smb.add_argument("--save")
    smb.add_argument("--forget")
    smb.add_argument("--clear", action="store_true")
    a = parser.parse_args()
    LANG = a.language
    for path in DIRS.values():
        path.mkdir(parents=True, exist_ok=True)
    if a.verb == "describe":
        answer(catalogue())
    if a.verb == "state":
        do_state(a)
    if a.verb == "smb":
        do_smb(a)
    node = nodes(catalogue()).get(a.operation)
    if node is None:
        unknown = t("неизвестная операция: {}", "unknown operation: {}", a.operation)
        print(unknown, file=sys.stderr)
        if a.verb == "run":
            event("finished", {"outcome": "failed", "message": unknown})
            sys.exit(2)
        answer({"ok": False, "options": [], "error": unknown}, 2)
    COLOURS, CANCEL = getattr(a, "colours", False), getattr(a, "cancel_file", None) or ""
    try:
        {"options": do_options, "check": do_check, "run": do_run}[a.verb](a, node)
    except Usage as error:  # a values file that cannot be read, before a run's own handling
        answer({"ok": False, "options": [], "error": str(error)}, 2)


if __name__ == "__main__":
    main()
