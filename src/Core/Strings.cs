/*
 * Holds the interface text for six languages and picks the one to show from a single settable
 * language code. Resolve chooses that code from a saved setting or the system UI language, and the
 * caller stores it in Language. After that, T looks a key up in Map and lets the Tr entry return
 * the text for that code. T falls back to English when the language has no text, and to the key
 * itself when the key is unknown. Current and Culture turn the same code into an entry of
 * Languages, always falling back to English. Speed, Date and Size format numbers with that culture
 * and take their unit labels from the same table, so every call follows whatever Language holds at
 * that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DorlaVel.Core;

/// <summary>
/// Строки интерфейса на шести языках. Язык: ru · en · de · es · fr · zh.
///
/// Добавить язык — одна строка в <see cref="Languages"/> и по полю в каждом переводе.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Find searches this list by each entry's Code, and Resolve only returns a code that matches
    /// an entry here, so the list decides which codes count as known. FirstOrDefault means that if
    /// two entries shared a code, the earlier one would always win. The "en" entry must stay in the
    /// list, because Current relies on finding it as its last fallback. A new entry here is not
    /// enough for translated text on its own: Tr.Get maps codes to fields with fixed switch arms,
    /// so a code without its own arm gets the English text.
    /// </summary>
    public static readonly IReadOnlyList<UiLanguage> Languages =
    [
        new("ru", "Русский", "ru"),
        new("en", "English", "en"),
        new("de", "Deutsch", "de"),
        new("es", "Español", "es"),
        new("fr", "Français", "fr"),
        new("zh", "简体中文", "zh-Hans"),
    ];

    /// <summary>
    /// This is the one piece of shared state that T, Current, Culture and the formatting helpers
    /// all read on every call. Changing it affects only later calls; strings already produced keep
    /// their old language. It takes any string without checking. A code that is not in Languages,
    /// including one with different letter case such as "RU", is not matched by Find or by Tr.Get,
    /// so both the text and the culture fall back to English. The initial "en" applies until a
    /// caller assigns a code, for example the result of Resolve.
    /// </summary>
    public static string Language { get; set; } = "en";

    /// <summary>
    /// Find(Language) is tried first. If it returns null, for example when Language is "pt", the
    /// entry for "en" is used. The null-forgiving operator only silences the compiler; it holds at
    /// runtime only while Languages contains an "en" entry. Each read does a fresh linear search,
    /// so the value always follows the current Language without any cache to reset.
    /// </summary>
    public static UiLanguage Current => Find(Language) ?? Find("en")!;
    /// <summary>
    /// This is the culture that Speed, Size and Date pass to ToString, so decimal separators and
    /// date order follow the chosen language rather than the thread's culture. For example, 1.5
    /// formatted with "0.0" gives "1.5" under the English culture and "1,5" under the German or
    /// Russian one. It is not applied to string.Format in the argument overload of T, which formats
    /// its arguments with the thread's current culture.
    /// </summary>
    public static CultureInfo Culture => Current.Culture;

    /// <summary>
    /// This is a linear scan with ordinary string equality, which is ordinal and case-sensitive. It
    /// returns the first entry whose Code equals the argument, or null when none does. Callers
    /// treat null as "unknown language": Current falls back to English, and Resolve moves on to the
    /// next candidate.
    /// </summary>
    private static UiLanguage? Find(string code) => Languages.FirstOrDefault(l => l.Code == code);

    /// <summary>
    /// Какой язык взять: сохранённый в настройках лаунчера, а не системный Windows.
    /// Системный нужен только на первом запуске — и только если мы такой язык знаем.
    /// </summary>
    public static string Resolve(string? saved)
    {
        // A saved code wins only if it is non-empty and exactly matches a known Code. Example: a
        // saved "de" returns "de". A saved "DE", or a code removed from Languages, fails the check
        // and falls through to the system language, as null or an empty string does. The saved
        // string is returned unchanged, so the result can be assigned straight to Language.
        if (!string.IsNullOrEmpty(saved) && Find(saved) != null) return saved;
        // TwoLetterISOLanguageName drops the region, so a UI culture of "ru-RU" becomes "ru" and
        // "fr-CA" becomes "fr". That makes any regional variant match the two-letter codes in
        // Languages. This runs only when the saved value was missing or unknown.
        var system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // A system language outside the list, for example "pt", gives "en". The invariant culture
        // reports the three-letter "ivl" and also ends here. Resolve never assigns Language
        // itself; the caller has to store the result.
        return Find(system) != null ? system : "en";
    }

    /// <summary>Перевод по ключу. Нет языка — английский. Нет и ключа — сам ключ.</summary>
    public static string T(string key)
    {
        // The dictionary uses the default ordinal, case-sensitive comparer, so "Nav.play" does not
        // find "nav.play". An unknown key is returned as is, so a missing entry shows up on screen
        // as its key text, such as "nav.missing", instead of throwing. A null key would throw
        // ArgumentNullException from TryGetValue.
        if (!Map.TryGetValue(key, out var tr)) return key;
        // The raw Language string is passed on, not Current.Code. An unknown code reaches the
        // default arm of Get and yields the English field, which matches the fallback Current
        // applies for the culture.
        var v = tr.Get(Language);
        // An empty translation counts as missing, so a language can be left blank in an entry and
        // still show English. Example: if the Zh field of an entry were "", T would return its En
        // text while Language is "zh".
        return string.IsNullOrEmpty(v) ? tr.En : v;
    }

    /// <summary>
    /// The format string comes from the one-argument T, so the same language and fallback rules
    /// apply before formatting. Example: T("status.update", "1.2", "3 GB") gives "Update 1.2
    /// available · 3 GB" when Language is "en". string.Format ignores extra arguments but throws
    /// FormatException if the text references an index beyond the arguments passed. Numbers and
    /// dates among the arguments are formatted with the thread's culture, so Speed and Size pass in
    /// text they have already formatted. A call with only a key binds to the overload above, not to
    /// this one with an empty array.
    /// </summary>
    public static string T(string key, params object?[] args) => string.Format(T(key), args);

    /// <summary>
    /// The threshold is 1 &lt;&lt; 20 = 1,048,576 bytes per second. At or above it, the value is
    /// divided as a double and shown with one decimal: 5,242,880 gives "5.0 MB/s", or "5,0 МБ/с" in
    /// Russian. Below it, integer division by 1024 truncates: 1,500 gives 1, shown as "1 KB/s", and
    /// anything under 1,024, including 0, shows as "0 KB/s". Both unit labels come from T, so they
    /// follow the language.
    /// </summary>
    public static string Speed(long bytesPerSecond) => bytesPerSecond >= 1 << 20
        ? (bytesPerSecond / (double)(1 << 20)).ToString("0.0", Culture) + " " + T("unit.mbps")
        : (bytesPerSecond / 1024).ToString("0", Culture) + " " + T("unit.kbps");

    /// <summary>
    /// "d" is the culture's short date pattern, and "g" adds the short time. The patterns come from
    /// Culture, so the same value prints with a different day, month and year order in different
    /// languages. ToString does not convert time zones; the value is printed exactly as given, so
    /// the caller must pass local time.
    /// </summary>
    public static string Date(DateTime local, bool withTime = false)
        => local.ToString(withTime ? "g" : "d", Culture);

    /// <summary>
    /// Sizes are in binary units: one MB here is 1,048,576 bytes and one GB is 1,024 of those.
    /// Values under a GB are rounded to whole megabytes, and larger ones are shown in gigabytes
    /// with one decimal, all in Culture and with unit labels from T.
    /// </summary>
    public static string Size(long bytes)
    {
        // Zero and negative byte counts both show a dash rather than "0 MB". Any size that is
        // unknown or not computed yet therefore reads as no value instead of as an empty file.
        if (bytes <= 0) return "—";
        // This divides as a double, so fractions survive until formatting. Example: 1,310,720
        // bytes is 1.25 MB and prints as "1 MB". A count of 500 bytes is about 0.0005 MB and
        // prints as "0 MB", because only values of zero or below get the dash.
        var mb = bytes / (double)(1 << 20);
        // The switch to gigabytes happens at 1,024 MB, so exactly 1,073,741,824 bytes prints as
        // "1.0 GB", and 3,221,225,472 bytes prints as "3.0 GB". The check uses the unrounded
        // value: 1,023.6 MB stays on the megabyte branch and rounds to "1024 MB".
        return mb >= 1024
            ? (mb / 1024).ToString("0.0", Culture) + " " + T("unit.gb")
            : mb.ToString("0", Culture) + " " + T("unit.mb");
    }

    /// <summary>
    /// Every Map entry fills these fields by position, in the order Russian, English, German,
    /// Spanish, French, Chinese. Reordering or inserting a field shifts every existing translation
    /// into the wrong language without any compile error, as long as the field count stays the
    /// same. Adding a field makes each positional constructor call in Map fail to compile until it
    /// gets the new argument.
    /// </summary>
    private readonly record struct Tr(string Ru, string En, string De, string Es, string Fr, string Zh)
    {
        /// <summary>
        /// The English field has no arm of its own: "en" and any other code not listed reach the
        /// default arm and return En. So English is both the text for "en" and the fallback for
        /// unknown codes. The match is exact and case-sensitive.
        /// </summary>
        public string Get(string lang) => lang switch
        {
            "ru" => Ru, "de" => De, "es" => Es, "fr" => Fr, "zh" => Zh, _ => En,
        };
    }

    /// <summary>
    /// Entries use the indexer initializer, which assigns through the indexer set. A repeated key
    /// therefore silently replaces the earlier value instead of throwing. Placeholders must match
    /// what callers pass to the formatting overload of T. Because string.Format ignores unused
    /// arguments, several strings can share one argument list and reference only the indices they
    /// need; the prereq texts use {0}, {2}, {3} or {4} without {1}. A literal brace in any text
    /// would have to be doubled, or formatting would throw. Speed and Size read the unit.* keys, so
    /// removing those would make the key names show up as unit labels.
    /// </summary>
    private static readonly Dictionary<string, Tr> Map = new()
    {
        // ===== навигация =====
        ["nav.play"]     = new("Играть", "Play", "Spielen", "Jugar", "Jouer", "游戏"),
        ["nav.news"]     = new("Новости", "News", "News", "Noticias", "Actualités", "新闻"),
        ["nav.profile"]  = new("Профиль", "Profile", "Profil", "Perfil", "Profil", "账号"),
        ["nav.settings"] = new("Настройки", "Settings", "Einstellungen", "Ajustes", "Paramètres", "设置"),

        ["eyebrow.news"]     = new("ВЕСТИ ИЗ ЗОНЫ", "NEWS FROM THE ZONE", "NACHRICHTEN AUS DER ZONE", "NOTICIAS DE LA ZONA", "NOUVELLES DE LA ZONE", "禁区快讯"),
        ["eyebrow.account"]  = new("АККАУНТ", "ACCOUNT", "KONTO", "CUENTA", "COMPTE", "账号"),
        ["eyebrow.launcher"] = new("ЛАУНЧЕР", "LAUNCHER", "LAUNCHER", "LAUNCHER", "LAUNCHER", "启动器"),

        // ===== главная =====
        ["hero.kicker"]     = new("ОТКРЫТЫЙ МИР · ВЫЖИВАНИЕ · PERMADEATH", "OPEN WORLD · SURVIVAL · PERMADEATH", "OFFENE WELT · ÜBERLEBEN · PERMADEATH", "MUNDO ABIERTO · SUPERVIVENCIA · PERMADEATH", "MONDE OUVERT · SURVIE · PERMADEATH", "开放世界 · 生存 · 永久死亡"),
        ["hero.titleA"]     = new("ПЕРЕЖИВИ", "OUTLAST THE", "ÜBERLEBE DIE", "SOBREVIVE A LOS", "SURVIS AUX", "在感染者中"),
        ["hero.titleAccent"]= new("ЗАРАЖЁННЫХ", "INFECTED", "INFIZIERTEN", "INFECTADOS", "INFECTÉS", "活下去"),
        ["hero.line"]       = new("Холод, голод и заражённые. Огромная зона, лут, крафт, базы — и другие выжившие, которым нельзя доверять.",
                                  "Cold, hunger and the infected. A vast zone, loot, crafting, bases — and other survivors you can't trust.",
                                  "Kälte, Hunger und Infizierte. Eine riesige Zone, Beute, Crafting, Basen — und andere Überlebende, denen du nicht trauen kannst.",
                                  "Frío, hambre e infectados. Una zona inmensa, botín, crafteo, bases… y otros supervivientes en los que no puedes confiar.",
                                  "Le froid, la faim et les infectés. Une zone immense, du butin, de l'artisanat, des bases — et d'autres survivants à qui vous ne pouvez pas vous fier.",
                                  "严寒、饥饿与感染者。广阔的禁区、搜刮、制作、据点——还有你无法信任的其他幸存者。"),
        ["hero.latest"]     = new("Последние новости", "Latest news", "Neueste Meldungen", "Últimas noticias", "Dernières actualités", "最新动态"),
        ["hero.allNews"]    = new("Все новости →", "All news →", "Alle News →", "Todas las noticias →", "Toutes les actualités →", "全部新闻 →"),

        // ===== кнопки и состояния главной =====
        ["btn.play"]        = new("Играть", "Play", "Spielen", "Jugar", "Jouer", "开始游戏"),
        ["btn.install"]     = new("Установить", "Install", "Installieren", "Instalar", "Installer", "安装"),
        ["btn.updateGame"]  = new("Обновить игру", "Update game", "Spiel aktualisieren", "Actualizar juego", "Mettre à jour le jeu", "更新游戏"),
        ["btn.updateLauncher"] = new("Обновить лаунчер", "Update launcher", "Launcher aktualisieren", "Actualizar launcher", "Mettre à jour le launcher", "更新启动器"),
        ["btn.retry"]       = new("Повторить", "Retry", "Erneut versuchen", "Reintentar", "Réessayer", "重试"),
        ["btn.wait"]        = new("Подождите", "Please wait", "Bitte warten", "Espera", "Patientez", "请稍候"),
        ["btn.cancel"]      = new("Отмена", "Cancel", "Abbrechen", "Cancelar", "Annuler", "取消"),
        ["btn.getAccess"]   = new("Получить доступ", "Get access", "Zugang holen", "Obtener acceso", "Obtenir l'accès", "获取权限"),
        ["btn.login"]       = new("Войти", "Sign in", "Anmelden", "Iniciar sesión", "Se connecter", "登录"),
        ["btn.logout"]      = new("Выйти", "Sign out", "Abmelden", "Cerrar sesión", "Se déconnecter", "退出登录"),
        ["btn.redeem"]      = new("Активировать", "Activate", "Aktivieren", "Activar", "Activer", "激活"),
        ["btn.refresh"]     = new("Обновить", "Refresh", "Aktualisieren", "Actualizar", "Actualiser", "刷新"),
        ["btn.browse"]      = new("Изменить", "Change", "Ändern", "Cambiar", "Modifier", "更改"),
        ["btn.check"]       = new("Проверить", "Check", "Prüfen", "Comprobar", "Vérifier", "检查"),
        ["btn.verify"]      = new("Проверить", "Verify", "Prüfen", "Verificar", "Vérifier", "校验"),
        ["btn.site"]        = new("Открыть на сайте", "Open on the website", "Auf der Website öffnen", "Abrir en la web", "Ouvrir sur le site", "在网站上打开"),

        ["status.starting"]      = new("Запуск…", "Starting…", "Wird gestartet…", "Iniciando…", "Démarrage…", "正在启动…"),
        ["status.checkLauncher"] = new("Проверка обновлений лаунчера…", "Checking for launcher updates…", "Suche nach Launcher-Updates…", "Buscando actualizaciones del launcher…", "Recherche de mises à jour du launcher…", "正在检查启动器更新…"),
        ["status.updateLauncher"]= new("Обновление лаунчера…", "Updating the launcher…", "Launcher wird aktualisiert…", "Actualizando el launcher…", "Mise à jour du launcher…", "正在更新启动器…"),
        ["status.checkGame"]     = new("Проверка версии игры…", "Checking game version…", "Spielversion wird geprüft…", "Comprobando la versión del juego…", "Vérification de la version du jeu…", "正在检查游戏版本…"),
        ["status.notInstalled"]  = new("Игра не установлена · загрузка {0}", "Game not installed · download {0}", "Spiel nicht installiert · Download {0}", "Juego no instalado · descarga de {0}", "Jeu non installé · téléchargement de {0}", "游戏未安装 · 需下载 {0}"),
        ["status.update"]        = new("Доступно обновление {0} · {1}", "Update {0} available · {1}", "Update {0} verfügbar · {1}", "Actualización {0} disponible · {1}", "Mise à jour {0} disponible · {1}", "有可用更新 {0} · {1}"),
        ["status.launcherUpdate"]= new("Доступно обновление лаунчера {0} · {1}", "Launcher update {0} available · {1}", "Launcher-Update {0} verfügbar · {1}", "Actualización del launcher {0} disponible · {1}", "Mise à jour du launcher {0} disponible · {1}", "启动器更新 {0} 可用 · {1}"),
        ["status.patching"]      = new("Загрузка и установка…", "Downloading and installing…", "Wird heruntergeladen und installiert…", "Descargando e instalando…", "Téléchargement et installation…", "正在下载并安装…"),
        ["status.ready"]         = new("Игра готова · версия {0}", "Game ready · version {0}", "Spiel bereit · Version {0}", "Juego listo · versión {0}", "Jeu prêt · version {0}", "游戏已就绪 · 版本 {0}"),
        ["status.launching"]     = new("Запуск игры…", "Launching the game…", "Spiel wird gestartet…", "Iniciando el juego…", "Lancement du jeu…", "正在启动游戏…"),
        ["status.launched"]      = new("Игра запущена", "Game started", "Spiel gestartet", "Juego iniciado", "Jeu lancé", "游戏已启动"),
        ["status.offlinePlayable"]= new("Сервер обновлений недоступен — можно играть в установленную версию", "Update server unreachable — you can play the installed version", "Update-Server nicht erreichbar — du kannst die installierte Version spielen", "Servidor de actualizaciones inaccesible: puedes jugar a la versión instalada", "Serveur de mises à jour injoignable — vous pouvez jouer à la version installée", "更新服务器无法访问——仍可游玩已安装的版本"),

        ["progress.download"]    = new("{0} из {1} · {2}", "{0} of {1} · {2}", "{0} von {1} · {2}", "{0} de {1} · {2}", "{0} sur {1} · {2}", "{0} / {1} · {2}"),
        ["progress.check"]       = new("Проверка файлов: {0} из {1}", "Checking files: {0} of {1}", "Dateien werden geprüft: {0} von {1}", "Comprobando archivos: {0} de {1}", "Vérification des fichiers : {0} sur {1}", "正在检查文件：{0} / {1}"),
        ["play.crashedVerify"]   = new("Игра закрылась сразу после запуска. Если это повторится — «Настройки → Проверить целостность файлов»", "The game closed right after starting. If it happens again, use Settings → Verify file integrity", "Das Spiel wurde direkt nach dem Start beendet. Passiert das wieder: Einstellungen → Dateien auf Integrität prüfen", "El juego se cerró justo al iniciar. Si vuelve a pasar, usa Ajustes → Verificar la integridad de los archivos", "Le jeu s'est fermé juste après le lancement. Si cela se reproduit : Paramètres → Vérifier l'intégrité des fichiers", "游戏启动后立即关闭。如再次发生，请使用 设置 → 校验文件完整性"),
        ["progress.applying"]    = new("Установка файлов…", "Installing files…", "Dateien werden installiert…", "Instalando archivos…", "Installation des fichiers…", "正在安装文件…"),
        ["progress.repair"]      = new("Восстановление файлов…", "Repairing files…", "Dateien werden repariert…", "Reparando archivos…", "Réparation des fichiers…", "正在修复文件…"),
        ["progress.incremental"] = new("Установка обновления…", "Installing the update…", "Update wird installiert…", "Instalando la actualización…", "Installation de la mise à jour…", "正在安装更新…"),
        ["progress.installer"]   = new("Установка полной версии…", "Installing the full build…", "Vollversion wird installiert…", "Instalando la versión completa…", "Installation de la version complète…", "正在安装完整版本…"),
        ["status.launcherCheckFailed"] = new("Не удалось проверить обновления лаунчера", "Could not check for launcher updates", "Launcher-Updates konnten nicht geprüft werden", "No se pudieron buscar actualizaciones del launcher", "Impossible de vérifier les mises à jour du launcher", "无法检查启动器更新"),

        // ===== ошибки обновления =====
        ["err.busy"]        = new("Операция уже выполняется", "An operation is already running", "Es läuft bereits ein Vorgang", "Ya hay una operación en curso", "Une opération est déjà en cours", "已有操作正在进行"),
        ["err.exeMissing"]  = new("Файл игры не найден — нажмите «Проверить файлы»", "Game executable missing — use “Verify files”", "Spieldatei fehlt — nutze „Dateien prüfen“", "Falta el ejecutable del juego: usa «Verificar archivos»", "Exécutable du jeu introuvable — utilisez « Vérifier les fichiers »", "找不到游戏程序——请使用“校验文件”"),
        ["err.cancelled"]   = new("Отменено", "Cancelled", "Abgebrochen", "Cancelado", "Annulé", "已取消"),
        ["err.timeout"]     = new("Сервер обновлений не ответил вовремя. Повторите проверку", "The update server did not respond in time. Retry the check", "Der Update-Server hat nicht rechtzeitig geantwortet. Erneut prüfen", "El servidor de actualizaciones no respondió a tiempo. Vuelve a comprobar", "Le serveur de mises à jour n'a pas répondu à temps. Relancez la vérification", "更新服务器响应超时，请重新检查"),
        ["err.space"]       = new("Недостаточно места на диске", "Not enough disk space", "Nicht genug Speicherplatz", "No hay suficiente espacio en disco", "Espace disque insuffisant", "磁盘空间不足"),

        // ===== трей =====
        ["tray.open"] = new("Открыть DALTAVEX", "Open DALTAVEX", "DALTAVEX öffnen", "Abrir DALTAVEX", "Ouvrir DALTAVEX", "打开 DALTAVEX"),
        ["tray.exit"] = new("Выход", "Exit", "Beenden", "Salir", "Quitter", "退出"),
        ["tray.hint"] = new("Лаунчер работает в области уведомлений. Выйти — правой кнопкой по значку.",
                            "The launcher keeps running in the notification area. To exit, right-click its icon.",
                            "Der Launcher läuft im Infobereich weiter. Zum Beenden mit der rechten Maustaste auf das Symbol klicken.",
                            "El launcher sigue en el área de notificaciones. Para salir, haz clic derecho en su icono.",
                            "Le launcher reste dans la zone de notification. Pour quitter, faites un clic droit sur son icône.",
                            "启动器仍在通知区域运行。右键单击其图标即可退出。"),
        ["err.spaceNeeded"]= new("Недостаточно места на диске {0} (нужно {1}, свободно {2})", "Not enough disk space on {0} ({1} needed, {2} free)", "Nicht genug Speicherplatz auf {0} ({1} benötigt, {2} frei)", "No hay suficiente espacio en {0} (se necesitan {1}, hay {2} libres)", "Espace disque insuffisant sur {0} ({1} requis, {2} disponibles)", "{0} 磁盘空间不足（需要 {1}，可用 {2}）"),
        ["err.access"]      = new("Нет доступа к папке игры — выберите другую папку", "No write access to the game folder — choose another one", "Kein Schreibzugriff auf den Spielordner — wähle einen anderen", "Sin permiso de escritura en la carpeta del juego: elige otra", "Pas d'accès en écriture au dossier du jeu — choisissez-en un autre", "没有游戏文件夹的写入权限——请选择其他文件夹"),
        ["err.download"]    = new("Сервер обновлений недоступен. Проверьте интернет и повторите", "Update server unreachable. Check your connection and retry", "Update-Server nicht erreichbar. Prüfe deine Verbindung und versuche es erneut", "Servidor de actualizaciones inaccesible. Comprueba tu conexión y vuelve a intentarlo", "Serveur de mises à jour injoignable. Vérifiez votre connexion et réessayez", "无法连接更新服务器。请检查网络后重试"),
        ["err.corrupt"]     = new("Файлы повреждены при загрузке. Повторите", "Downloaded files are corrupt. Please retry", "Heruntergeladene Dateien sind beschädigt. Bitte erneut versuchen", "Los archivos descargados están dañados. Vuelve a intentarlo", "Les fichiers téléchargés sont corrompus. Veuillez réessayer", "下载的文件已损坏，请重试"),
        ["err.maintenance"] = new("Технические работы. Попробуйте позже", "Maintenance in progress. Try again later", "Wartungsarbeiten. Versuche es später erneut", "Mantenimiento en curso. Inténtalo más tarde", "Maintenance en cours. Réessayez plus tard", "正在维护，请稍后再试"),
        ["err.unknown"]     = new("Ошибка обновления. Подробности в журнале лаунчера", "Update failed. See the launcher log", "Update fehlgeschlagen. Details im Launcher-Protokoll", "Error al actualizar. Consulta el registro del launcher", "Échec de la mise à jour. Consultez le journal du launcher", "更新失败。详情请查看启动器日志"),
        ["err.offline"]     = new("Нет связи с сайтом DALTAVEX", "Cannot reach the DALTAVEX website", "DALTAVEX-Website nicht erreichbar", "No se puede conectar con la web de DALTAVEX", "Impossible de joindre le site DALTAVEX", "无法连接 DALTAVEX 网站"),
        ["err.move"]        = new("Перенос не удался: {0}", "Move failed: {0}", "Verschieben fehlgeschlagen: {0}", "Error al mover: {0}", "Échec du déplacement : {0}", "移动失败：{0}"),
        ["play.updateFirst"]= new("Вышло обновление — сначала обновите, потом играйте", "An update is out — update first, then play", "Ein Update ist da — erst aktualisieren, dann spielen", "Hay una actualización: actualiza primero y luego juega", "Une mise à jour est disponible : mettez à jour avant de jouer", "有新版本，请先更新再开始游戏"),
        ["play.needLogin"]  = new("Войдите в аккаунт, чтобы играть", "Sign in to play", "Melde dich an, um zu spielen", "Inicia sesión para jugar", "Connectez-vous pour jouer", "登录后即可开始游戏"),
        ["play.needAccess"] = new("На аккаунте нет доступа к игре — активируйте ключ", "This account has no game access — activate a key", "Dieses Konto hat keinen Spielzugang — aktiviere einen Key", "Esta cuenta no tiene acceso al juego: activa una clave", "Ce compte n'a pas accès au jeu — activez une clé", "该账号没有游戏权限——请激活密钥"),
        ["play.ticketFailed"]= new("Не удалось получить доступ к игре: {0}", "Could not get game access: {0}", "Spielzugang konnte nicht abgerufen werden: {0}", "No se pudo obtener acceso al juego: {0}", "Impossible d'obtenir l'accès au jeu : {0}", "无法获取游戏权限：{0}"),

        // ===== новости =====
        ["news.title"] = new("Новости", "News", "News", "Noticias", "Actualités", "新闻"),
        ["news.empty"] = new("Новостей пока нет", "No news yet", "Noch keine News", "Aún no hay noticias", "Aucune actualité pour le moment", "暂无新闻"),
        ["news.error"] = new("Не удалось загрузить новости", "Could not load news", "News konnten nicht geladen werden", "No se pudieron cargar las noticias", "Impossible de charger les actualités", "新闻加载失败"),
        ["news.more"]  = new("Читать на сайте →", "Read on the website →", "Auf der Website lesen →", "Leer en la web →", "Lire sur le site →", "在网站上阅读 →"),

        // ===== профиль =====
        ["profile.title"]      = new("Аккаунт DALTAVEX", "DALTAVEX account", "DALTAVEX-Konto", "Cuenta de DALTAVEX", "Compte DALTAVEX", "DALTAVEX 账号"),
        ["profile.signinHint"] = new("Тот же аккаунт, что и на сайте. Нет аккаунта — зарегистрируйтесь на сайте.",
                                     "Same account as on the website. No account yet? Sign up on the website.",
                                     "Dasselbe Konto wie auf der Website. Noch kein Konto? Registriere dich auf der Website.",
                                     "La misma cuenta que en la web. ¿Aún no tienes cuenta? Regístrate en la web.",
                                     "Le même compte que sur le site. Pas encore de compte ? Inscrivez-vous sur le site.",
                                     "与网站使用同一账号。还没有账号？请在网站上注册。"),
        ["profile.email"]      = new("Эл. почта", "Email", "E-Mail", "Correo electrónico", "E-mail", "电子邮箱"),
        ["profile.password"]   = new("Пароль", "Password", "Passwort", "Contraseña", "Mot de passe", "密码"),
        ["profile.register"]   = new("Регистрация на сайте", "Sign up on the website", "Auf der Website registrieren", "Registrarse en la web", "S'inscrire sur le site", "在网站上注册"),
        ["profile.forgot"]     = new("Забыли пароль?", "Forgot password?", "Passwort vergessen?", "¿Olvidaste tu contraseña?", "Mot de passe oublié ?", "忘记密码？"),
        ["profile.orContinue"] = new("или войдите через", "or continue with", "oder weiter mit", "o continúa con", "ou continuer avec", "或通过以下方式登录"),
        ["profile.via"]        = new("Войти через {0}", "Sign in with {0}", "Mit {0} anmelden", "Iniciar sesión con {0}", "Se connecter avec {0}", "通过 {0} 登录"),
        ["profile.browserWait"]= new("Продолжите вход в открывшемся браузере…",
                                     "Continue signing in in the browser that just opened…",
                                     "Setze die Anmeldung im geöffneten Browser fort…",
                                     "Continúa el inicio de sesión en el navegador que se ha abierto…",
                                     "Poursuivez la connexion dans le navigateur qui vient de s'ouvrir…",
                                     "请在已打开的浏览器中继续登录…"),
        ["profile.browserTimeout"]= new("Время на вход истекло. Попробуйте ещё раз.",
                                        "Sign-in timed out. Please try again.",
                                        "Die Anmeldung ist abgelaufen. Bitte versuche es erneut.",
                                        "Se agotó el tiempo para iniciar sesión. Inténtalo de nuevo.",
                                        "Le délai de connexion a expiré. Veuillez réessayer.",
                                        "登录超时，请重试。"),
        ["profile.browserFailed"]= new("Не удалось войти через браузер. Попробуйте ещё раз.",
                                       "Couldn't sign in through the browser. Please try again.",
                                       "Anmeldung über den Browser fehlgeschlagen. Bitte versuche es erneut.",
                                       "No se pudo iniciar sesión desde el navegador. Inténtalo de nuevo.",
                                       "Impossible de se connecter via le navigateur. Veuillez réessayer.",
                                       "无法通过浏览器登录，请重试。"),
        ["profile.banned"]     = new("Аккаунт заблокирован", "This account is banned", "Dieses Konto ist gesperrt", "Esta cuenta está bloqueada", "Ce compte est banni", "此账号已被封禁"),

        // страница, которая открывается в браузере после входа
        ["browser.okTitle"] = new("Вход выполнен", "Signed in", "Angemeldet", "Sesión iniciada", "Connecté", "已登录"),
        ["browser.okText"]  = new("Можно вернуться в лаунчер — эту вкладку можно закрыть.",
                                  "You can go back to the launcher and close this tab.",
                                  "Du kannst zum Launcher zurückkehren und diesen Tab schließen.",
                                  "Ya puedes volver al launcher y cerrar esta pestaña.",
                                  "Vous pouvez revenir au launcher et fermer cet onglet.",
                                  "现在可以返回启动器并关闭此标签页。"),
        ["browser.failTitle"]= new("Вход не выполнен", "Sign-in failed", "Anmeldung fehlgeschlagen", "No se pudo iniciar sesión", "Échec de la connexion", "登录失败"),
        ["browser.failText"] = new("Вернитесь в лаунчер и попробуйте войти ещё раз.",
                                   "Go back to the launcher and try signing in again.",
                                   "Kehre zum Launcher zurück und versuche es erneut.",
                                   "Vuelve al launcher e intenta iniciar sesión de nuevo.",
                                   "Revenez au launcher et réessayez de vous connecter.",
                                   "请返回启动器并重新尝试登录。"),
        ["profile.badLogin"]   = new("Неверная почта или пароль", "Wrong email or password", "Falsche E-Mail oder falsches Passwort", "Correo o contraseña incorrectos", "E-mail ou mot de passe incorrect", "邮箱或密码错误"),
        ["profile.tooMany"]    = new("Слишком много попыток. Подождите минуту", "Too many attempts. Wait a minute", "Zu viele Versuche. Warte eine Minute", "Demasiados intentos. Espera un minuto", "Trop de tentatives. Patientez une minute", "尝试次数过多，请稍等一分钟"),
        ["profile.access"]     = new("Доступ к игре", "Game access", "Spielzugang", "Acceso al juego", "Accès au jeu", "游戏权限"),
        ["profile.noAccess"]   = new("Нет доступа", "No access", "Kein Zugang", "Sin acceso", "Aucun accès", "无权限"),
        ["profile.grants"]     = new("Что есть на аккаунте", "On this account", "Auf diesem Konto", "En esta cuenta", "Sur ce compte", "账号已拥有"),
        ["profile.source.key"]   = new("ключ", "key", "Key", "clave", "clé", "密钥"),
        ["profile.source.order"] = new("покупка", "purchase", "Kauf", "compra", "achat", "购买"),
        ["profile.source.admin"] = new("выдано", "granted", "vergeben", "concedido", "accordé", "授予"),
        ["profile.keyTitle"]   = new("Активировать ключ", "Activate a key", "Key aktivieren", "Activar una clave", "Activer une clé", "激活密钥"),
        ["profile.keyHint"]    = new("Формат: RVSK-XXXXX-XXXXX-XXXXX-XXXXX. Ключ одноразовый и привязывается к этому аккаунту.",
                                     "Format: RVSK-XXXXX-XXXXX-XXXXX-XXXXX. A key works once and is bound to this account.",
                                     "Format: RVSK-XXXXX-XXXXX-XXXXX-XXXXX. Ein Key funktioniert nur einmal und wird an dieses Konto gebunden.",
                                     "Formato: RVSK-XXXXX-XXXXX-XXXXX-XXXXX. Cada clave sirve una sola vez y queda vinculada a esta cuenta.",
                                     "Format : RVSK-XXXXX-XXXXX-XXXXX-XXXXX. Une clé ne sert qu'une fois et est liée à ce compte.",
                                     "格式：RVSK-XXXXX-XXXXX-XXXXX-XXXXX。每个密钥只能使用一次，并会绑定到此账号。"),
        ["profile.keyOk"]      = new("Ключ активирован: {0}", "Key activated: {0}", "Key aktiviert: {0}", "Clave activada: {0}", "Clé activée : {0}", "密钥已激活：{0}"),
        ["key.invalid"]        = new("Ключ недействителен", "This key is not valid", "Dieser Key ist ungültig", "Esta clave no es válida", "Cette clé n'est pas valide", "密钥无效"),
        ["key.used"]           = new("Ключ уже активирован", "This key has already been redeemed", "Dieser Key wurde bereits eingelöst", "Esta clave ya se ha canjeado", "Cette clé a déjà été utilisée", "该密钥已被使用"),
        ["key.revoked"]        = new("Ключ отозван", "This key has been revoked", "Dieser Key wurde widerrufen", "Esta clave ha sido revocada", "Cette clé a été révoquée", "该密钥已被撤销"),
        ["key.expired"]        = new("Срок действия ключа истёк", "This key has expired", "Dieser Key ist abgelaufen", "Esta clave ha caducado", "Cette clé a expiré", "该密钥已过期"),
        ["key.lockout"]        = new("Слишком много неудачных попыток. Попробуйте через час", "Too many failed attempts. Try again in an hour", "Zu viele Fehlversuche. Versuche es in einer Stunde erneut", "Demasiados intentos fallidos. Vuelve a intentarlo en una hora", "Trop de tentatives échouées. Réessayez dans une heure", "失败次数过多，请一小时后再试"),
        ["access.granted"]     = new("Доступ к игре выдан: {0}", "Game access granted: {0}", "Spielzugang erteilt: {0}", "Acceso al juego concedido: {0}", "Accès au jeu accordé : {0}", "已获得游戏权限：{0}"),
        ["access.revoked"]     = new("Доступ к игре отозван", "Game access has been revoked", "Der Spielzugang wurde entzogen", "Se ha retirado el acceso al juego", "L'accès au jeu a été retiré", "游戏权限已被撤销"),
        ["access.refreshFailed"]= new("Не удалось обновить: {0}", "Could not refresh: {0}", "Aktualisierung fehlgeschlagen: {0}", "No se pudo actualizar: {0}", "Échec de l'actualisation : {0}", "刷新失败：{0}"),

        // ===== настройки =====
        ["settings.title"]     = new("Настройки", "Settings", "Einstellungen", "Ajustes", "Paramètres", "设置"),
        ["settings.after"]     = new("После запуска игры", "After the game starts", "Nach dem Spielstart", "Al iniciar el juego", "Après le lancement du jeu", "游戏启动后"),
        ["settings.after.keep"]= new("Оставить лаунчер открытым", "Keep the launcher open", "Launcher geöffnet lassen", "Mantener el launcher abierto", "Garder le launcher ouvert", "保持启动器打开"),
        ["settings.after.min"] = new("Свернуть лаунчер", "Minimize the launcher", "Launcher minimieren", "Minimizar el launcher", "Réduire le launcher", "最小化启动器"),
        ["settings.after.close"]=new("Закрыть лаунчер", "Close the launcher", "Launcher schließen", "Cerrar el launcher", "Fermer le launcher", "关闭启动器"),
        ["settings.lang"]      = new("Язык", "Language", "Sprache", "Idioma", "Langue", "语言"),
        ["settings.auto"]      = new("Устанавливать обновления автоматически", "Install updates automatically", "Updates automatisch installieren", "Instalar actualizaciones automáticamente", "Installer les mises à jour automatiquement", "自动安装更新"),
        ["settings.launcherVer"]=new("Лаунчер", "Launcher", "Launcher", "Launcher", "Launcher", "启动器"),
        ["settings.gameVer"]   = new("Игра", "Game", "Spiel", "Juego", "Jeu", "游戏"),
        ["settings.folderBusy"]= new("Нельзя менять папку во время загрузки", "Cannot change the folder while downloading", "Der Ordner kann während des Downloads nicht geändert werden", "No se puede cambiar la carpeta durante la descarga", "Impossible de changer de dossier pendant le téléchargement", "下载期间无法更改文件夹"),
        ["settings.about"]     = new("О программе", "About", "Info", "Acerca de", "À propos", "关于"),
        ["settings.lastUpdate"]= new("Последнее обновление", "Last update", "Letztes Update", "Última actualización", "Dernière mise à jour", "上次更新"),
        ["settings.path"]      = new("Папка игры", "Install folder", "Installationsordner", "Carpeta de instalación", "Dossier d'installation", "安装文件夹"),
        ["settings.disk"]      = new("На диске", "Disk usage", "Belegter Speicher", "Espacio en disco", "Espace disque", "磁盘占用"),
        ["settings.diskValue"] = new("{0} · свободно {1}", "{0} · {1} free", "{0} · {1} frei", "{0} · {1} libres", "{0} · {1} libres", "{0} · 可用 {1}"),
        ["settings.files"]     = new("Файлы игры", "Game files", "Spieldateien", "Archivos del juego", "Fichiers du jeu", "游戏文件"),
        ["settings.checkUpdates"]=new("Проверить и установить обновления", "Check and install updates", "Updates suchen und installieren", "Buscar e instalar actualizaciones", "Rechercher et installer les mises à jour", "检查并安装更新"),
        ["settings.checkUpdatesHint"]=new("Проверяет лаунчер и игру прямо сейчас и сразу ставит найденное.",
                                          "Checks the launcher and the game now and installs what it finds.",
                                          "Prüft Launcher und Spiel sofort und installiert, was gefunden wird.",
                                          "Comprueba ahora el launcher y el juego e instala lo que encuentre.",
                                          "Vérifie maintenant le launcher et le jeu, et installe ce qui est trouvé.",
                                          "立即检查启动器和游戏，并安装找到的更新。"),
        ["settings.verify"]    = new("Проверить целостность файлов", "Verify file integrity", "Dateien auf Integrität prüfen", "Verificar la integridad de los archivos", "Vérifier l'intégrité des fichiers", "校验文件完整性"),
        ["settings.verifyHint"]= new("Сверяет контрольные суммы всех файлов игры и докачивает только повреждённые и недостающие.",
                                     "Checks every game file's checksum and re-downloads only broken or missing files.",
                                     "Prüft die Prüfsumme jeder Spieldatei und lädt nur beschädigte oder fehlende Dateien neu herunter.",
                                     "Comprueba la suma de control de cada archivo del juego y vuelve a descargar solo los dañados o ausentes.",
                                     "Contrôle la somme de chaque fichier du jeu et ne retélécharge que les fichiers endommagés ou manquants.",
                                     "校验每个游戏文件，仅重新下载损坏或缺失的文件。"),
        ["settings.move"]      = new("Переместить игру", "Move game", "Spiel verschieben", "Mover el juego", "Déplacer le jeu", "移动游戏"),
        ["settings.moveHint"]  = new("Перенос установленной игры в другую папку или на другой диск.",
                                     "Move the installed game to another folder or drive.",
                                     "Verschiebt das installierte Spiel in einen anderen Ordner oder auf ein anderes Laufwerk.",
                                     "Mueve el juego instalado a otra carpeta o unidad.",
                                     "Déplace le jeu installé vers un autre dossier ou disque.",
                                     "将已安装的游戏移动到其他文件夹或磁盘。"),
        ["settings.uninstall"] = new("Удалить игру", "Uninstall game", "Spiel deinstallieren", "Desinstalar el juego", "Désinstaller le jeu", "卸载游戏"),
        ["settings.uninstallHint"]=new("Удаляет файлы игры с диска. Аккаунт, персонажи и покупки остаются на сервере.",
                                       "Deletes the game files. Your account, characters and purchases stay on the server.",
                                       "Löscht die Spieldateien. Konto, Charaktere und Käufe bleiben auf dem Server.",
                                       "Elimina los archivos del juego. Tu cuenta, tus personajes y tus compras se quedan en el servidor.",
                                       "Supprime les fichiers du jeu. Votre compte, vos personnages et vos achats restent sur le serveur.",
                                       "删除游戏文件。账号、角色和购买记录仍保留在服务器上。"),
        ["settings.launcher"]  = new("Лаунчер", "Launcher", "Launcher", "Launcher", "Launcher", "启动器"),
        ["settings.autostart"] = new("Запускать вместе с Windows", "Start with Windows", "Mit Windows starten", "Iniciar con Windows", "Lancer au démarrage de Windows", "开机时自动启动"),
        ["settings.telemetry"] = new("Отправлять статистику использования", "Send usage statistics", "Nutzungsstatistiken senden", "Enviar estadísticas de uso", "Envoyer des statistiques d'utilisation", "发送使用统计"),
        ["settings.telemetryHint"]=new("Запуски лаунчера, обновления и время в игре — чтобы видеть, что работает. После входа события привязаны к вашему аккаунту. Пароли, файлы и пути на диске не отправляются.",
                                      "Launcher starts, updates and play time — so we can see what works. When you are signed in, events are linked to your account. No passwords, files or disk paths are sent.",
                                      "Launcher-Starts, Updates und Spielzeit — damit wir sehen, was funktioniert. Wenn du angemeldet bist, werden die Ereignisse deinem Konto zugeordnet. Passwörter, Dateien und Pfade werden nicht gesendet.",
                                      "Inicios del launcher, actualizaciones y tiempo de juego, para saber qué funciona. Si has iniciado sesión, los eventos se vinculan a tu cuenta. No se envían contraseñas, archivos ni rutas del disco.",
                                      "Lancements du launcher, mises à jour et temps de jeu — pour savoir ce qui fonctionne. Une fois connecté, les événements sont liés à votre compte. Aucun mot de passe, fichier ni chemin sur le disque n'est envoyé.",
                                      "启动器启动次数、更新和游戏时长——帮助我们了解哪些功能运行正常。登录后，这些事件会关联到你的账号。不会发送密码、文件或磁盘路径。"),
        ["settings.speed"]     = new("Ограничение скорости загрузки", "Download speed limit", "Download-Geschwindigkeit begrenzen", "Límite de velocidad de descarga", "Limite de vitesse de téléchargement", "下载限速"),
        ["settings.speedNone"] = new("Без ограничений", "Unlimited", "Unbegrenzt", "Sin límite", "Illimitée", "不限速"),
        ["settings.support"]   = new("Поддержка", "Support", "Support", "Soporte", "Assistance", "支持"),
        ["settings.openLogs"]  = new("Открыть папку журналов", "Open logs folder", "Protokollordner öffnen", "Abrir carpeta de registros", "Ouvrir le dossier des journaux", "打开日志文件夹"),
        ["settings.report"]    = new("Отправить отчёт об ошибке", "Send error report", "Fehlerbericht senden", "Enviar informe de error", "Envoyer un rapport d'erreur", "发送错误报告"),
        ["settings.reportHint"]= new("Журналы лаунчера и игры упаковываются в архив; билеты и токены вырезаются.",
                                     "Launcher and game logs are zipped; tickets and tokens are stripped.",
                                     "Launcher- und Spielprotokolle werden gepackt; Tickets und Tokens werden entfernt.",
                                     "Los registros del launcher y del juego se comprimen; se eliminan tickets y tokens.",
                                     "Les journaux du launcher et du jeu sont compressés ; les tickets et jetons sont retirés.",
                                     "启动器和游戏日志会被打包；票据和令牌会被移除。"),

        // ===== диалоги =====
        ["dlg.cancel"]          = new("Отмена", "Cancel", "Abbrechen", "Cancelar", "Annuler", "取消"),
        ["dlg.uninstall.title"] = new("Удалить игру?", "Uninstall the game?", "Spiel deinstallieren?", "¿Desinstalar el juego?", "Désinstaller le jeu ?", "卸载游戏？"),
        ["dlg.uninstall.text"]  = new("Будет удалена папка:\n{0}\n\nАккаунт, персонажи и покупки не пострадают — игру можно установить снова.",
                                      "This folder will be deleted:\n{0}\n\nYour account, characters and purchases are safe — you can reinstall any time.",
                                      "Dieser Ordner wird gelöscht:\n{0}\n\nKonto, Charaktere und Käufe bleiben erhalten — du kannst das Spiel jederzeit neu installieren.",
                                      "Se eliminará esta carpeta:\n{0}\n\nTu cuenta, tus personajes y tus compras están a salvo: puedes reinstalarlo cuando quieras.",
                                      "Ce dossier sera supprimé :\n{0}\n\nVotre compte, vos personnages et vos achats sont conservés — vous pouvez réinstaller à tout moment.",
                                      "将删除以下文件夹：\n{0}\n\n账号、角色和购买记录不受影响——随时可以重新安装。"),
        ["dlg.logout.title"]    = new("Выйти из аккаунта?", "Sign out?", "Abmelden?", "¿Cerrar sesión?", "Se déconnecter ?", "退出登录？"),
        ["dlg.logout.text"]     = new("Чтобы играть, нужно будет снова войти в лаунчер.", "You will need to sign in again to play.", "Zum Spielen musst du dich erneut anmelden.", "Tendrás que volver a iniciar sesión para jugar.", "Vous devrez vous reconnecter pour jouer.", "需要重新登录才能进行游戏。"),
        ["dlg.logout.ok"]       = new("Выйти", "Sign out", "Abmelden", "Cerrar sesión", "Se déconnecter", "退出登录"),
        ["profile.edit"]        = new("Редактировать профиль на сайте", "Edit profile on the website", "Profil auf der Website bearbeiten", "Editar perfil en la web", "Modifier le profil sur le site", "在网站上编辑个人资料"),
        ["dlg.uninstall.ok"]    = new("Удалить", "Uninstall", "Deinstallieren", "Desinstalar", "Désinstaller", "卸载"),
        ["dlg.report.title"]    = new("Отправить отчёт об ошибке?", "Send an error report?", "Fehlerbericht senden?", "¿Enviar un informe de error?", "Envoyer un rapport d'erreur ?", "发送错误报告？"),
        ["dlg.report.text"]     = new("В архив войдут:\n{0}\n\nПароли, билеты и токены вырезаются. Архив также сохраняется у вас:\n{1}", "The archive contains:\n{0}\n\nPasswords, tickets and tokens are stripped. A copy is kept locally:\n{1}", "Das Archiv enthält:\n{0}\n\nPasswörter, Tickets und Tokens werden entfernt. Eine Kopie bleibt lokal gespeichert:\n{1}", "El archivo contiene:\n{0}\n\nSe eliminan contraseñas, tickets y tokens. Se guarda una copia en tu equipo:\n{1}", "L'archive contient :\n{0}\n\nLes mots de passe, tickets et jetons sont retirés. Une copie est conservée localement :\n{1}", "压缩包包含：\n{0}\n\n密码、票据和令牌会被移除。本地也会保留一份副本：\n{1}"),
        ["dlg.report.ok"]       = new("Отправить", "Send", "Senden", "Enviar", "Envoyer", "发送"),
        ["dlg.report.save"]     = new("Только сохранить", "Save only", "Nur speichern", "Solo guardar", "Enregistrer seulement", "仅保存"),
        ["dlg.move.title"]      = new("Переместить игру?", "Move the game?", "Spiel verschieben?", "¿Mover el juego?", "Déplacer le jeu ?", "移动游戏？"),
        ["dlg.move.text"]       = new("Из:\n{0}\n\nВ:\n{1}\n\nОбъём: {2}. Не закрывайте лаунчер до конца переноса.",
                                      "From:\n{0}\n\nTo:\n{1}\n\nSize: {2}. Keep the launcher open until it finishes.",
                                      "Von:\n{0}\n\nNach:\n{1}\n\nGröße: {2}. Lass den Launcher bis zum Abschluss geöffnet.",
                                      "De:\n{0}\n\nA:\n{1}\n\nTamaño: {2}. No cierres el launcher hasta que termine.",
                                      "De :\n{0}\n\nVers :\n{1}\n\nTaille : {2}. Gardez le launcher ouvert jusqu'à la fin.",
                                      "从：\n{0}\n\n到：\n{1}\n\n大小：{2}。完成前请勿关闭启动器。"),
        ["dlg.move.ok"]         = new("Переместить", "Move", "Verschieben", "Mover", "Déplacer", "移动"),

        // ===== статусы новых операций =====
        ["status.verify"]          = new("Проверка целостности файлов…", "Verifying game files…", "Spieldateien werden geprüft…", "Verificando los archivos del juego…", "Vérification des fichiers du jeu…", "正在校验游戏文件…"),
        ["status.verifyOk"]        = new("Все файлы в порядке", "All files are OK", "Alle Dateien sind in Ordnung", "Todos los archivos están bien", "Tous les fichiers sont intacts", "所有文件均完好"),
        ["status.verifyFixed"]     = new("Повреждённые файлы восстановлены", "Damaged files were restored", "Beschädigte Dateien wurden wiederhergestellt", "Se han restaurado los archivos dañados", "Les fichiers endommagés ont été restaurés", "已修复损坏的文件"),
        ["status.moving"]          = new("Перенос игры… {0}", "Moving the game… {0}", "Spiel wird verschoben… {0}", "Moviendo el juego… {0}", "Déplacement du jeu… {0}", "正在移动游戏… {0}"),
        ["status.moved"]           = new("Игра перенесена", "Game moved", "Spiel verschoben", "Juego movido", "Jeu déplacé", "游戏已移动"),
        ["status.uninstalled"]     = new("Игра удалена", "Game uninstalled", "Spiel deinstalliert", "Juego desinstalado", "Jeu désinstallé", "游戏已卸载"),
        ["status.reportSent"]      = new("Отчёт отправлен · номер {0}", "Report sent · id {0}", "Bericht gesendet · ID {0}", "Informe enviado · ID {0}", "Rapport envoyé · n° {0}", "报告已发送 · 编号 {0}"),
        ["status.reportSaved"]     = new("Отчёт сохранён: {0}", "Report saved: {0}", "Bericht gespeichert: {0}", "Informe guardado: {0}", "Rapport enregistré : {0}", "报告已保存：{0}"),
        ["status.reportSending"]   = new("Отправка отчёта…", "Sending the report…", "Bericht wird gesendet…", "Enviando el informe…", "Envoi du rapport…", "正在发送报告…"),
        ["status.reportNotSent"]   = new("Отчёт не отправлен", "Report not sent", "Bericht nicht gesendet", "Informe no enviado", "Rapport non envoyé", "报告未发送"),
        ["settings.lastReport"]    = new("Последний отправленный отчёт", "Last report sent", "Zuletzt gesendeter Bericht", "Último informe enviado", "Dernier rapport envoyé", "最近发送的报告"),

        // ===== окна с номером отчёта и ссылкой =====
        ["dlg.close"]            = new("Закрыть", "Close", "Schließen", "Cerrar", "Fermer", "关闭"),
        ["dlg.openFolder"]       = new("Открыть папку", "Open folder", "Ordner öffnen", "Abrir carpeta", "Ouvrir le dossier", "打开文件夹"),
        ["dlg.report.comment"]   = new("Что случилось? (необязательно)", "What happened? (optional)", "Was ist passiert? (optional)", "¿Qué ha pasado? (opcional)", "Que s'est-il passé ? (facultatif)", "发生了什么？（可选）"),
        ["dlg.reportSent.title"] = new("Отчёт отправлен", "Report sent", "Bericht gesendet", "Informe enviado", "Rapport envoyé", "报告已发送"),
        ["dlg.reportSent.text"]  = new("Номер отчёта: {0}\n\nСообщите этот номер нам (Discord или поддержка) — так мы сразу найдём ваш отчёт.",
                                       "Report id: {0}\n\nTell us this id (Discord or support) so we can find your report right away.",
                                       "Bericht-ID: {0}\n\nNenne uns diese ID (Discord oder Support), damit wir deinen Bericht sofort finden.",
                                       "ID del informe: {0}\n\nIndícanos este ID (Discord o soporte) para que encontremos tu informe enseguida.",
                                       "N° du rapport : {0}\n\nCommuniquez-nous ce numéro (Discord ou assistance) pour que nous trouvions votre rapport tout de suite.",
                                       "报告编号：{0}\n\n请把这个编号告诉我们（Discord 或客服），以便我们立即找到你的报告。"),
        ["dlg.reportSent.copied"]= new("Номер скопирован в буфер обмена.", "The id is copied to the clipboard.", "Die ID wurde in die Zwischenablage kopiert.", "El ID se ha copiado al portapapeles.", "Le numéro a été copié dans le presse-papiers.", "编号已复制到剪贴板。"),
        ["dlg.reportSent.copy"]  = new("Скопировать номер", "Copy id", "ID kopieren", "Copiar ID", "Copier le numéro", "复制编号"),
        ["dlg.reportFailed.title"]=new("Отчёт не отправлен", "Report not sent", "Bericht nicht gesendet", "Informe no enviado", "Rapport non envoyé", "报告未发送"),
        ["dlg.reportFailed.text"]=new("Причина: {0}\n\nАрхив сохранён у вас:\n{1}\n\nПопробуйте позже или пришлите этот файл нам вручную.",
                                      "Reason: {0}\n\nThe archive is saved on your PC:\n{1}\n\nTry again later or send us this file yourself.",
                                      "Grund: {0}\n\nDas Archiv ist auf deinem PC gespeichert:\n{1}\n\nVersuche es später erneut oder schick uns die Datei selbst.",
                                      "Motivo: {0}\n\nEl archivo se ha guardado en tu PC:\n{1}\n\nInténtalo más tarde o envíanos tú mismo este archivo.",
                                      "Raison : {0}\n\nL'archive est enregistrée sur votre PC :\n{1}\n\nRéessayez plus tard ou envoyez-nous ce fichier vous-même.",
                                      "原因：{0}\n\n压缩包已保存在你的电脑上：\n{1}\n\n请稍后重试，或自行将此文件发送给我们。"),
        ["report.err.tooLarge"]   = new("архив больше 8 МБ", "the archive is larger than 8 MB", "das Archiv ist größer als 8 MB", "el archivo supera los 8 MB", "l'archive dépasse 8 Mo", "压缩包超过 8 MB"),
        ["report.err.rateLimited"]= new("слишком много отчётов подряд — повторите через 10 минут", "too many reports in a row — try again in 10 minutes", "zu viele Berichte hintereinander — versuche es in 10 Minuten erneut", "demasiados informes seguidos: vuelve a intentarlo en 10 minutos", "trop de rapports d'affilée — réessayez dans 10 minutes", "短时间内报告过多——请 10 分钟后重试"),
        ["report.err.disabled"]   = new("приём отчётов на сайте временно отключён", "the website is not accepting reports right now", "die Website nimmt gerade keine Berichte an", "la web no acepta informes en este momento", "le site n'accepte pas de rapports pour le moment", "网站暂时不接收报告"),
        ["report.err.server"]     = new("ошибка сайта (код {0})", "website error (code {0})", "Fehler der Website (Code {0})", "error de la web (código {0})", "erreur du site (code {0})", "网站错误（代码 {0}）"),
        ["app.badLocation"]       = new("Переместите лаунчер в отдельную папку (например, {0}) и запустите оттуда.",
                                        "Please move the launcher into its own folder (e.g. {0}) and start it from there.",
                                        "Bitte verschiebe den Launcher in einen eigenen Ordner (z. B. {0}) und starte ihn von dort.",
                                        "Mueve el launcher a una carpeta propia (por ejemplo, {0}) y ejecútalo desde allí.",
                                        "Déplacez le launcher dans un dossier dédié (par exemple {0}) et lancez-le depuis celui-ci.",
                                        "请将启动器移到单独的文件夹（例如 {0}），然后从那里启动。"),

        // ===== окно системных требований =====
        ["req.title"]      = new("Системные требования", "System requirements", "Systemanforderungen", "Requisitos del sistema", "Configuration requise", "配置要求"),
        ["req.beta"]       = new("Закрытая бета · требования предварительные", "Closed beta · preliminary requirements", "Geschlossene Beta · vorläufige Anforderungen", "Beta cerrada · requisitos preliminares", "Bêta fermée · configuration provisoire", "封闭测试 · 初步配置要求"),
        ["req.site"]       = new("Подробнее на сайте →", "More on the website →", "Mehr auf der Website →", "Más en la web →", "Plus d'infos sur le site →", "在网站上查看详情 →"),

        ["req.param"]      = new("Параметр", "Component", "Komponente", "Componente", "Composant", "项目"),
        ["req.min"]        = new("Минимальные", "Minimum", "Minimum", "Mínimos", "Minimale", "最低配置"),
        ["req.minSub"]     = new("Низкое · 1080p 30 FPS", "Low · 1080p 30 FPS", "Niedrig · 1080p 30 FPS", "Bajo · 1080p 30 FPS", "Bas · 1080p 30 FPS", "低 · 1080p 30 FPS"),
        ["req.rec"]        = new("Рекомендуемые", "Recommended", "Empfohlen", "Recomendados", "Recommandée", "推荐配置"),
        ["req.recSub"]     = new("Высокое · 1080p 60 FPS", "High · 1080p 60 FPS", "Hoch · 1080p 60 FPS", "Alto · 1080p 60 FPS", "Élevé · 1080p 60 FPS", "高 · 1080p 60 FPS"),
        ["req.epic"]       = new("Эпик", "Epic", "Episch", "Épico", "Épique", "史诗"),
        ["req.cine"]       = new("Кинематограф", "Cinematic", "Kinematisch", "Cinemático", "Cinématique", "电影级"),

        ["req.os"]         = new("ОС", "OS", "System", "Sistema", "Système", "操作系统"),
        ["req.cpu"]        = new("Процессор", "Processor", "Prozessor", "Procesador", "Processeur", "处理器"),
        ["req.gpu"]        = new("Видеокарта", "Graphics", "Grafikkarte", "Tarjeta gráfica", "Carte graphique", "显卡"),
        ["req.vram"]       = new("Видеопамять", "Video memory", "Grafikspeicher", "Memoria de vídeo", "Mémoire vidéo", "显存"),
        ["req.ram"]        = new("ОЗУ", "Memory", "Arbeitsspeicher", "RAM", "Mémoire vive", "内存"),
        ["req.storage"]    = new("Место на диске", "Storage", "Speicherplatz", "Almacenamiento", "Stockage", "存储空间"),
        ["req.bit"]        = new("64-бит", "64-bit", "64-Bit", "64 bits", "64 bits", "64 位"),

        ["req.note1"]      = new("Нужен SSD — установка на жёсткий диск (HDD) не поддерживается.",
                                 "An SSD is required — installing on a hard drive (HDD) is not supported.",
                                 "Eine SSD ist erforderlich – die Installation auf einer Festplatte (HDD) wird nicht unterstützt.",
                                 "Se necesita un SSD: la instalación en un disco duro (HDD) no es compatible.",
                                 "Un SSD est obligatoire : l'installation sur un disque dur (HDD) n'est pas prise en charge.",
                                 "必须使用固态硬盘（SSD），不支持安装在机械硬盘（HDD）上。"),
        ["req.note2"]      = new("Во время обновлений лаунчеру нужно примерно на 1 ГБ больше свободного места.",
                                 "During updates the launcher needs about 1 GB of extra free space.",
                                 "Während Updates benötigt der Launcher zusätzlich etwa 1 GB freien Speicherplatz.",
                                 "Durante las actualizaciones, el launcher necesita alrededor de 1 GB adicional de espacio libre.",
                                 "Pendant les mises à jour, le launcher a besoin d'environ 1 Go d'espace libre supplémentaire.",
                                 "更新期间，启动器还需要约 1 GB 的额外可用空间。"),
        ["req.note3"]      = new("Кнопка «Подобрать настройки» в игре выбирает пресет графики по объёму видеопамяти.",
                                 "The “Detect settings” button in the game chooses a graphics preset based on your video memory.",
                                 "Die Schaltfläche „Einstellungen ermitteln“ im Spiel wählt die Grafikvoreinstellung anhand deines Grafikspeichers.",
                                 "El botón «Detectar ajustes» del juego selecciona un preajuste gráfico según tu memoria de vídeo.",
                                 "Le bouton « Détecter les réglages » du jeu sélectionne un préréglage graphique selon votre mémoire vidéo.",
                                 "游戏内的“自动检测设置”按钮会根据显存大小选择画质预设。"),
        ["req.note4"]      = new("Во время беты требования могут меняться.", "Requirements may change during the beta.", "Die Anforderungen können sich während der Beta ändern.", "Los requisitos pueden cambiar durante la beta.", "La configuration requise peut évoluer pendant la bêta.", "测试期间配置要求可能会有所调整。"),

        // строка «Ваш ПК»
        ["pc.title"]      = new("Ваш ПК", "Your PC", "Dein PC", "Tu PC", "Votre PC", "你的电脑"),
        ["pc.detecting"]  = new("Определяем видеокарту и память…", "Detecting graphics card and memory…", "Grafikkarte und Speicher werden erkannt…", "Detectando tarjeta gráfica y memoria…", "Détection de la carte graphique et de la mémoire…", "正在检测显卡和内存…"),
        ["pc.unknown"]    = new("Не удалось определить видеокарту", "Could not detect the graphics card", "Grafikkarte konnte nicht erkannt werden", "No se pudo detectar la tarjeta gráfica", "Impossible de détecter la carte graphique", "无法检测显卡"),
        ["pc.vram"]       = new("{0} видеопамяти", "{0} video memory", "{0} Grafikspeicher", "{0} de memoria de vídeo", "{0} de mémoire vidéo", "{0} 显存"),
        ["pc.ram"]        = new("{0} ОЗУ", "{0} RAM", "{0} Arbeitsspeicher", "{0} de RAM", "{0} de RAM", "{0} 内存"),
        ["pc.fit"]        = new("Ближе всего к колонке «{0}». Точный пресет выберет кнопка «Подобрать настройки» в игре.",
                                "Closest column: “{0}”. The in-game “Detect settings” button chooses the exact preset.",
                                "Am nächsten an der Spalte „{0}“. Die genaue Voreinstellung wählt die Schaltfläche „Einstellungen ermitteln“ im Spiel.",
                                "La columna más cercana es «{0}». El botón «Detectar ajustes» del juego selecciona el preajuste exacto.",
                                "Colonne la plus proche : « {0} ». Le bouton « Détecter les réglages » du jeu sélectionne le préréglage exact.",
                                "最接近“{0}”一列。游戏内的“自动检测设置”按钮会选择具体的画质预设。"),
        ["pc.below"]      = new("Видеопамяти меньше 6 ГБ — это ниже минимальных требований, комфортная игра не гарантируется.",
                                "Less than 6 GB of video memory — below the minimum requirements; smooth play is not guaranteed.",
                                "Weniger als 6 GB Grafikspeicher – unter den Mindestanforderungen; flüssiges Spielen ist nicht garantiert.",
                                "Menos de 6 GB de memoria de vídeo: por debajo de los requisitos mínimos; no se garantiza una experiencia fluida.",
                                "Moins de 6 Go de mémoire vidéo : en dessous de la configuration minimale ; une expérience fluide n'est pas garantie.",
                                "显存不足 6 GB，低于最低配置要求，无法保证流畅运行。"),
        ["pc.lowRam"]     = new("ОЗУ меньше 16 ГБ — это ниже минимальных требований.",
                                "Less than 16 GB of RAM — below the minimum requirements.",
                                "Weniger als 16 GB Arbeitsspeicher – unter den Mindestanforderungen.",
                                "Menos de 16 GB de RAM: por debajo de los requisitos mínimos.",
                                "Moins de 16 Go de RAM : en dessous de la configuration minimale.",
                                "内存不足 16 GB，低于最低配置要求。"),

        // проверка системных компонентов (Microsoft Visual C++ Redistributable)
        ["prereq.title"]          = new("Нужен компонент Windows", "A Windows component is required", "Eine Windows-Komponente wird benötigt", "Se necesita un componente de Windows", "Un composant Windows est requis", "需要 Windows 组件"),
        ["prereq.missing"]        = new("Для запуска DALTAVEX нужен Microsoft Visual C++ Redistributable ({2}) версии {0} или новее — бесплатная библиотека Microsoft, без неё игры на Unreal Engine не запускаются.\n\nУстановщик уже есть в папке игры (≈{3}, интернет не нужен). Windows спросит разрешение — это установщик Microsoft, нажмите «Да». Займёт около минуты.",
                                      "DALTAVEX needs Microsoft Visual C++ Redistributable ({2}) version {0} or newer — a free Microsoft library without which Unreal Engine games do not start.\n\nThe installer is already in the game folder (≈{3}, no internet needed). Windows will ask for permission — it is the Microsoft installer, click “Yes”. It takes about a minute.",
                                      "DALTAVEX benötigt Microsoft Visual C++ Redistributable ({2}) Version {0} oder neuer – eine kostenlose Microsoft-Bibliothek, ohne die Unreal-Engine-Spiele nicht starten.\n\nDas Installationsprogramm liegt bereits im Spielordner (≈{3}, kein Internet nötig). Windows fragt nach der Erlaubnis – es ist das Installationsprogramm von Microsoft, klicke auf „Ja“. Das dauert etwa eine Minute.",
                                      "DALTAVEX necesita Microsoft Visual C++ Redistributable ({2}) versión {0} o posterior: una biblioteca gratuita de Microsoft sin la que los juegos de Unreal Engine no se inician.\n\nEl instalador ya está en la carpeta del juego (≈{3}, no hace falta internet). Windows pedirá permiso: es el instalador de Microsoft, pulsa «Sí». Tarda alrededor de un minuto.",
                                      "DALTAVEX a besoin de Microsoft Visual C++ Redistributable ({2}) version {0} ou ultérieure — une bibliothèque Microsoft gratuite sans laquelle les jeux Unreal Engine ne démarrent pas.\n\nLe programme d'installation est déjà dans le dossier du jeu (≈{3}, pas besoin d'internet). Windows demandera l'autorisation — c'est le programme d'installation de Microsoft, cliquez sur « Oui ». Cela prend environ une minute.",
                                      "运行 DALTAVEX 需要 Microsoft Visual C++ Redistributable ({2}) {0} 或更高版本——这是微软的免费运行库，没有它虚幻引擎游戏无法启动。\n\n安装程序已在游戏文件夹中（约 {3}，无需联网）。Windows 会请求权限——这是微软的安装程序，请点击“是”。大约需要一分钟。"),
        ["prereq.outdated"]       = new("Сейчас установлена версия {1}.", "Version {1} is installed now.", "Installiert ist derzeit Version {1}.", "Ahora está instalada la versión {1}.", "La version {1} est actuellement installée.", "当前安装的版本为 {1}。"),
        ["prereq.install"]        = new("Установить и играть", "Install and play", "Installieren und spielen", "Instalar y jugar", "Installer et jouer", "安装并开始游戏"),
        ["prereq.cancel"]         = new("Отмена", "Cancel", "Abbrechen", "Cancelar", "Annuler", "取消"),
        ["prereq.installing"]     = new("Установка Microsoft Visual C++…", "Installing Microsoft Visual C++…", "Microsoft Visual C++ wird installiert…", "Instalando Microsoft Visual C++…", "Installation de Microsoft Visual C++…", "正在安装 Microsoft Visual C++…"),
        ["prereq.done"]           = new("Компонент установлен — запускаем игру", "Component installed — starting the game", "Komponente installiert – das Spiel wird gestartet", "Componente instalado: iniciando el juego", "Composant installé — lancement du jeu", "组件已安装——正在启动游戏"),
        ["prereq.busyToast"]      = new("Игре не хватило компонента Windows (Microsoft Visual C++). Когда лаунчер освободится, нажмите «Играть» — он предложит установить компонент.",
                                        "The game is missing a Windows component (Microsoft Visual C++). When the launcher is free, click “Play” — it will offer to install it.",
                                        "Dem Spiel fehlt eine Windows-Komponente (Microsoft Visual C++). Sobald der Launcher frei ist, klicke auf „Spielen“ – er bietet die Installation an.",
                                        "Al juego le falta un componente de Windows (Microsoft Visual C++). Cuando el launcher quede libre, pulsa «Jugar»: te ofrecerá instalarlo.",
                                        "Il manque au jeu un composant Windows (Microsoft Visual C++). Quand le launcher sera libre, cliquez sur « Jouer » : il proposera de l'installer.",
                                        "游戏缺少 Windows 组件（Microsoft Visual C++）。启动器空闲后，请点击开始游戏——它会提示安装该组件。"),
        ["prereq.uacDenied"]      = new("Windows не получила разрешения на установку, а без этого компонента игра не запустится. Нажмите «Повторить» и в окне Windows выберите «Да».",
                                        "Windows did not get permission to install, and the game does not start without this component. Click “Retry” and choose “Yes” in the Windows prompt.",
                                        "Windows hat keine Erlaubnis zur Installation erhalten, und ohne diese Komponente startet das Spiel nicht. Klicke auf „Wiederholen“ und wähle im Windows-Fenster „Ja“.",
                                        "Windows no obtuvo permiso para instalar y sin este componente el juego no se inicia. Pulsa «Reintentar» y elige «Sí» en la ventana de Windows.",
                                        "Windows n'a pas obtenu l'autorisation d'installer, et le jeu ne démarre pas sans ce composant. Cliquez sur « Réessayer » et choisissez « Oui » dans la fenêtre de Windows.",
                                        "Windows 未获得安装权限，没有此组件游戏无法启动。请点击“重试”，并在 Windows 窗口中选择“是”。"),
        ["prereq.reboot"]         = new("Компонент установлен, но Windows нужно перезагрузить компьютер, чтобы закончить установку. Перезагрузите компьютер и снова нажмите «Играть».",
                                        "The component is installed, but Windows needs to restart the PC to finish. Restart your computer and click “Play” again.",
                                        "Die Komponente ist installiert, aber Windows muss den PC neu starten, um die Installation abzuschließen. Starte den Computer neu und klicke erneut auf „Spielen“.",
                                        "El componente está instalado, pero Windows necesita reiniciar el equipo para terminar. Reinicia el ordenador y vuelve a pulsar «Jugar».",
                                        "Le composant est installé, mais Windows doit redémarrer le PC pour terminer. Redémarrez l'ordinateur et cliquez de nouveau sur « Jouer ».",
                                        "组件已安装，但 Windows 需要重启电脑才能完成安装。请重启电脑，然后再次启动游戏。"),
        ["prereq.busy"]           = new("Сейчас идёт другая установка (Windows Update или другая программа). Дождитесь её окончания и нажмите «Повторить».",
                                        "Another installation is in progress (Windows Update or another program). Wait for it to finish, then click “Retry”.",
                                        "Gerade läuft eine andere Installation (Windows Update oder ein anderes Programm). Warte, bis sie fertig ist, und klicke dann auf „Wiederholen“.",
                                        "Hay otra instalación en curso (Windows Update u otro programa). Espera a que termine y pulsa «Reintentar».",
                                        "Une autre installation est en cours (Windows Update ou un autre programme). Attendez qu'elle se termine, puis cliquez sur « Réessayer ».",
                                        "另一个安装正在进行（Windows 更新或其他程序）。请等待其完成后点击“重试”。"),
        ["prereq.cancelled"]      = new("Установка отменена. Без этого компонента игра не запустится.",
                                        "The installation was cancelled. The game does not start without this component.",
                                        "Die Installation wurde abgebrochen. Ohne diese Komponente startet das Spiel nicht.",
                                        "La instalación se canceló. Sin este componente el juego no se inicia.",
                                        "L'installation a été annulée. Le jeu ne démarre pas sans ce composant.",
                                        "安装已取消。没有此组件游戏无法启动。"),
        ["prereq.failed"]         = new("Не удалось установить Microsoft Visual C++ ({2}), код {4}. Попробуйте ещё раз; если не поможет — скачайте Visual C++ Redistributable ({2}) на сайте Microsoft и установите вручную.",
                                        "Microsoft Visual C++ ({2}) could not be installed, code {4}. Try again; if that does not help, download Visual C++ Redistributable ({2}) from the Microsoft website and install it manually.",
                                        "Microsoft Visual C++ ({2}) konnte nicht installiert werden, Code {4}. Versuche es erneut; hilft das nicht, lade Visual C++ Redistributable ({2}) von der Microsoft-Website herunter und installiere es manuell.",
                                        "No se pudo instalar Microsoft Visual C++ ({2}), código {4}. Inténtalo de nuevo; si no funciona, descarga Visual C++ Redistributable ({2}) del sitio de Microsoft e instálalo manualmente.",
                                        "Impossible d'installer Microsoft Visual C++ ({2}), code {4}. Réessayez ; si cela ne suffit pas, téléchargez Visual C++ Redistributable ({2}) sur le site de Microsoft et installez-le manuellement.",
                                        "无法安装 Microsoft Visual C++ ({2})，代码 {4}。请重试；如果仍不行，请从微软网站下载 Visual C++ Redistributable ({2}) 并手动安装。"),
        ["prereq.noInstaller"]    = new("Для запуска нужен Microsoft Visual C++ Redistributable ({2}) версии {0} или новее, но его установщика нет в папке игры. Проверьте целостность файлов — лаунчер вернёт установщик, — или скачайте его на сайте Microsoft.",
                                        "The game needs Microsoft Visual C++ Redistributable ({2}) version {0} or newer, but its installer is missing from the game folder. Verify the game files — the launcher restores the installer — or download it from the Microsoft website.",
                                        "Das Spiel benötigt Microsoft Visual C++ Redistributable ({2}) Version {0} oder neuer, aber das Installationsprogramm fehlt im Spielordner. Prüfe die Spieldateien – der Launcher stellt es wieder her – oder lade es von der Microsoft-Website herunter.",
                                        "El juego necesita Microsoft Visual C++ Redistributable ({2}) versión {0} o posterior, pero falta su instalador en la carpeta del juego. Verifica los archivos del juego (el launcher restaurará el instalador) o descárgalo del sitio de Microsoft.",
                                        "Le jeu a besoin de Microsoft Visual C++ Redistributable ({2}) version {0} ou ultérieure, mais son programme d'installation manque dans le dossier du jeu. Vérifiez les fichiers du jeu (le launcher le restaure) ou téléchargez-le sur le site de Microsoft.",
                                        "游戏需要 Microsoft Visual C++ Redistributable ({2}) {0} 或更高版本，但游戏文件夹中缺少其安装程序。请校验游戏文件（启动器会恢复安装程序），或从微软网站下载。"),
        ["prereq.installerOld"]   = new("Установщик Microsoft Visual C++ ({2}) в папке игры старее нужной версии {0} — он не поможет. Проверьте целостность файлов — лаунчер заменит его, — или скачайте установщик на сайте Microsoft.",
                                        "The Microsoft Visual C++ ({2}) installer in the game folder is older than the required version {0} — it will not help. Verify the game files — the launcher replaces it — or download the installer from the Microsoft website.",
                                        "Das Microsoft-Visual-C++-Installationsprogramm ({2}) im Spielordner ist älter als die benötigte Version {0} – es hilft nicht. Prüfe die Spieldateien – der Launcher ersetzt es – oder lade es von der Microsoft-Website herunter.",
                                        "El instalador de Microsoft Visual C++ ({2}) de la carpeta del juego es anterior a la versión necesaria {0}: no servirá. Verifica los archivos del juego (el launcher lo sustituirá) o descarga el instalador del sitio de Microsoft.",
                                        "Le programme d'installation de Microsoft Visual C++ ({2}) du dossier du jeu est plus ancien que la version requise {0} — il ne suffira pas. Vérifiez les fichiers du jeu (le launcher le remplace) ou téléchargez-le sur le site de Microsoft.",
                                        "游戏文件夹中的 Microsoft Visual C++ ({2}) 安装程序早于所需的 {0} 版本——无法解决问题。请校验游戏文件（启动器会替换它），或从微软网站下载安装程序。"),
        ["prereq.badSignature"]   = new("Установщик Visual C++ ({2}) в папке игры не подписан Microsoft или повреждён — запускать его небезопасно. Проверьте целостность файлов — лаунчер заменит его, — или скачайте установщик на сайте Microsoft.",
                                        "The Visual C++ ({2}) installer in the game folder is not signed by Microsoft or is damaged — it is not safe to run. Verify the game files — the launcher replaces it — or download the installer from the Microsoft website.",
                                        "Das Visual-C++-Installationsprogramm ({2}) im Spielordner ist nicht von Microsoft signiert oder beschädigt – es auszuführen ist nicht sicher. Prüfe die Spieldateien – der Launcher ersetzt es – oder lade es von der Microsoft-Website herunter.",
                                        "El instalador de Visual C++ ({2}) de la carpeta del juego no está firmado por Microsoft o está dañado: no es seguro ejecutarlo. Verifica los archivos del juego (el launcher lo sustituirá) o descarga el instalador del sitio de Microsoft.",
                                        "Le programme d'installation de Visual C++ ({2}) dans le dossier du jeu n'est pas signé par Microsoft ou est endommagé — il n'est pas sûr de l'exécuter. Vérifiez les fichiers du jeu (le launcher le remplace) ou téléchargez-le sur le site de Microsoft.",
                                        "游戏文件夹中的 Visual C++ ({2}) 安装程序没有微软签名或已损坏——运行它并不安全。请校验游戏文件（启动器会替换它），或从微软网站下载安装程序。"),
        ["prereq.dllMissing"]     = new("Файлы библиотек Microsoft Visual C++ ({2}) на этом компьютере отсутствуют или устарели (нужна версия {0} или новее) — без них игра не запустится. Лаунчер восстановит их установщиком Microsoft из папки игры (≈{3}, интернет не нужен). Windows спросит разрешение — нажмите «Да».",
                                        "The Microsoft Visual C++ ({2}) library files on this PC are missing or outdated (version {0} or newer is needed) — the game does not start without them. The launcher restores them with the Microsoft installer from the game folder (≈{3}, no internet needed). Windows will ask for permission — click “Yes”.",
                                        "Die Bibliotheksdateien von Microsoft Visual C++ ({2}) fehlen auf diesem PC oder sind veraltet (benötigt wird Version {0} oder neuer) – ohne sie startet das Spiel nicht. Der Launcher stellt sie mit dem Microsoft-Installationsprogramm aus dem Spielordner wieder her (≈{3}, kein Internet nötig). Windows fragt nach der Erlaubnis – klicke auf „Ja“.",
                                        "Faltan los archivos de las bibliotecas de Microsoft Visual C++ ({2}) en este equipo o están desactualizados (se necesita la versión {0} o posterior): sin ellos el juego no se inicia. El launcher los restaurará con el instalador de Microsoft de la carpeta del juego (≈{3}, no hace falta internet). Windows pedirá permiso: pulsa «Sí».",
                                        "Les fichiers des bibliothèques Microsoft Visual C++ ({2}) sont absents de ce PC ou obsolètes (la version {0} ou ultérieure est requise) — le jeu ne démarre pas sans eux. Le launcher les restaure avec le programme d'installation de Microsoft du dossier du jeu (≈{3}, pas besoin d'internet). Windows demandera l'autorisation — cliquez sur « Oui ».",
                                        "此电脑上的 Microsoft Visual C++ ({2}) 运行库文件缺失或版本过旧（需要 {0} 或更高版本）——没有它们游戏无法启动。启动器将使用游戏文件夹中的微软安装程序恢复它们（约 {3}，无需联网）。Windows 会请求权限——请点击“是”。"),
        ["prereq.notLoading"]     = new("Microsoft Visual C++ ({2}) установлен, но его библиотеки не загружаются — без них игра не запустится. Лаунчер восстановит установку установщиком Microsoft из папки игры (≈{3}, интернет не нужен). Windows спросит разрешение — нажмите «Да».",
                                        "Microsoft Visual C++ ({2}) is installed, but its libraries do not load — the game does not start without them. The launcher repairs the installation with the Microsoft installer from the game folder (≈{3}, no internet needed). Windows will ask for permission — click “Yes”.",
                                        "Microsoft Visual C++ ({2}) ist installiert, aber seine Bibliotheken lassen sich nicht laden – ohne sie startet das Spiel nicht. Der Launcher repariert die Installation mit dem Microsoft-Installationsprogramm aus dem Spielordner (≈{3}, kein Internet nötig). Windows fragt nach der Erlaubnis – klicke auf „Ja“.",
                                        "Microsoft Visual C++ ({2}) está instalado, pero sus bibliotecas no se cargan: sin ellas el juego no se inicia. El launcher reparará la instalación con el instalador de Microsoft de la carpeta del juego (≈{3}, no hace falta internet). Windows pedirá permiso: pulsa «Sí».",
                                        "Microsoft Visual C++ ({2}) est installé, mais ses bibliothèques ne se chargent pas — le jeu ne démarre pas sans elles. Le launcher répare l'installation avec le programme d'installation de Microsoft du dossier du jeu (≈{3}, pas besoin d'internet). Windows demandera l'autorisation — cliquez sur « Oui ».",
                                        "Microsoft Visual C++ ({2}) 已安装，但其运行库无法加载——没有它们游戏无法启动。启动器将使用游戏文件夹中的微软安装程序修复安装（约 {3}，无需联网）。Windows 会请求权限——请点击“是”。"),
        ["prereq.repair"]         = new("Установка завершилась, но библиотеки Microsoft Visual C++ ({2}) по-прежнему не загружаются. Восстановить установку? Это тот же установщик Microsoft в режиме восстановления.",
                                        "The installation finished, but the Microsoft Visual C++ ({2}) libraries still do not load. Repair the installation? It is the same Microsoft installer in repair mode.",
                                        "Die Installation ist abgeschlossen, aber die Bibliotheken von Microsoft Visual C++ ({2}) lassen sich weiterhin nicht laden. Installation reparieren? Es ist dasselbe Microsoft-Installationsprogramm im Reparaturmodus.",
                                        "La instalación terminó, pero las bibliotecas de Microsoft Visual C++ ({2}) siguen sin cargarse. ¿Reparar la instalación? Es el mismo instalador de Microsoft en modo de reparación.",
                                        "L'installation est terminée, mais les bibliothèques Microsoft Visual C++ ({2}) ne se chargent toujours pas. Réparer l'installation ? C'est le même programme d'installation de Microsoft en mode réparation.",
                                        "安装已完成，但 Microsoft Visual C++ ({2}) 运行库仍无法加载。是否修复安装？这是同一个微软安装程序的修复模式。"),
        ["prereq.repairOk"]       = new("Восстановить и играть", "Repair and play", "Reparieren und spielen", "Reparar y jugar", "Réparer et jouer", "修复并开始游戏"),
        ["prereq.mediaPack"]      = new("Игра не запустилась: в этой редакции Windows (N или KN) нет компонентов мультимедиа. Установите Media Feature Pack: «Параметры → Система → Дополнительные компоненты → Добавить компонент», затем перезагрузите компьютер.",
                                        "The game did not start: this Windows edition (N or KN) lacks the media components. Install the Media Feature Pack in Settings → System → Optional features → Add a feature, then restart the PC.",
                                        "Das Spiel ist nicht gestartet: Dieser Windows-Edition (N oder KN) fehlen die Multimedia-Komponenten. Installiere das Media Feature Pack unter Einstellungen → System → Optionale Features → Feature hinzufügen und starte den PC neu.",
                                        "El juego no se inició: a esta edición de Windows (N o KN) le faltan los componentes multimedia. Instala el Media Feature Pack en Configuración → Sistema → Características opcionales → Agregar una característica y reinicia el equipo.",
                                        "Le jeu n'a pas démarré : cette édition de Windows (N ou KN) n'a pas les composants multimédias. Installez le Media Feature Pack dans Paramètres → Système → Fonctionnalités facultatives → Ajouter une fonctionnalité, puis redémarrez le PC.",
                                        "游戏未能启动：此 Windows 版本（N 或 KN）缺少多媒体组件。请在 设置 → 系统 → 可选功能 → 添加功能 中安装 Media Feature Pack，然后重启电脑。"),
        ["prereq.retry"]          = new("Повторить", "Retry", "Wiederholen", "Reintentar", "Réessayer", "重试"),
        ["prereq.site"]           = new("Сайт Microsoft", "Microsoft website", "Microsoft-Website", "Sitio de Microsoft", "Site de Microsoft", "微软网站"),

        ["prereq.openSettings"]   = new("Открыть параметры", "Open Settings", "Einstellungen öffnen", "Abrir Configuración", "Ouvrir les Paramètres", "打开设置"),

        // единицы
        ["unit.mb"]   = new("МБ", "MB", "MB", "MB", "Mo", "MB"),
        ["unit.gb"]   = new("ГБ", "GB", "GB", "GB", "Go", "GB"),
        ["unit.mbps"] = new("МБ/с", "MB/s", "MB/s", "MB/s", "Mo/s", "MB/s"),
        ["unit.kbps"] = new("КБ/с", "KB/s", "KB/s", "KB/s", "Ko/s", "KB/s"),
    };
}
