/*
 * Provides player-facing text in English or Turkish, a config gate for cosmetic features, and an
 * exception-catching wrapper around Netcode named messaging. Loc.T picks a template from the
 * active language's table, falls back to English and then to the key itself, formats it, and
 * strips the Turkish-only letters the default font lacks. ItemName and EnemyName translate game
 * names through tables compared by Plugin.Norm. DalvatixNet stores the wanted named-message
 * handlers and client-connected callback, and on each Update or RegisterNamedMessageHandler call
 * matches them against the current NetworkManager. It re-registers them after a manager swap or
 * reconnect, bumps LobbyGeneration when listening starts or stops, and logs errors once each
 * instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;

namespace TelroNex
{
    /// <summary>
    /// Chosen through Loc.Current; only Turkish changes any lookup, and every other value behaves
    /// as English.
    /// </summary>
    internal enum LanguageOption { English, Turkish }

    // Player-facing localization for the mod. The Turkish item-name table is authored as ASCII (only a/c/e/g/i/o/s/u, no Turkish special
    // characters), so any game font that lacks a Turkish glyph can still display the names; ForFont additionally falls back letter-by-letter
    // for accented letters the given font lacks.
    internal static class Loc
    {
        /// <summary>
        /// Read on every T, ItemName and EnemyName call, so switching it affects text built
        /// afterwards but not strings already produced.
        /// </summary>
        internal static LanguageOption Current { get; set; } = LanguageOption.English;
        /// <summary>
        /// Optional sink for missing-translation warnings; when it is null, the warning is dropped
        /// but the key still counts as reported.
        /// </summary>
        internal static Action<string> MissingTranslationLogger { get; set; }

        /// <summary>
        /// Keys already reported as missing in Turkish, so each missing key produces at most one
        /// warning per session.
        /// </summary>
        private static readonly HashSet<string> LoggedMissingTurkishKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Fallback templates: T uses this table when English is active or a Turkish key is
        /// missing, and its {n} placeholders are filled by string.Format with the caller's
        /// arguments.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["tip.spawn.header"] = "{0}",
            ["tip.spawn.body"] = "{0}",
            ["poll.open.header"] = "POLL: type !1 or !2",
            ["poll.open.body"] = "1) {0}\n2) {1}",
            ["poll.vote.summary"] = "1) {0} - {1} votes; 2) {2} - {3} votes",
            ["poll.result.file.winner"] = "POLL RESULT - {0} won; {1}",
            ["poll.result.file.skipped"] = "POLL RESULT - skipped (no votes)",
            ["poll.result.tip.winner.header"] = "POLL: {0} won",
            ["poll.result.tip.skipped.header"] = "POLL: skipped",
            ["poll.result.tip.skipped.body"] = "No votes; poll skipped. {0}",
            ["poll.spawn.failed"] = "\nCouldn't spawn {0}: {1}",
            ["poll.file.open"] = "POLL - {0}s left\n1) {1} - {2} votes\n2) {3} - {4} votes",
            ["poll.hud.title"] = "POLL - {0}s",
            ["poll.hud.option"] = "{0}  {1}  {2} votes ({3}%)",
            ["poll.hud.option.leading"] = "<b>{0}</b>",
            ["poll.hud.command1"] = "!1",
            ["poll.hud.command2"] = "!2",
            ["poll.debug.option1"] = "Jester",
            ["poll.debug.option2"] = "Bracken",
            ["poll.hud.latest"] = "Latest: {0} -> {1}",
            ["poll.hud.latest.none"] = "Latest: -",
            ["poll.hud.result"] = "{0}\n{1}{2}",
            ["poll.hud.result.header"] = "RESULT",
            ["poll.hud.result.won"] = "{0} won ({1} votes)",
            ["poll.hud.result.target"] = "\nSpawned near {0}",
            ["poll.hud.result.failure"] = "\n{0}",
            ["poll.hud.result.skipped"] = "{0}\n{1}",
            ["poll.hud.result.skipped.body"] = "Poll skipped (no votes)",
            ["poll.hud.failure.general"] = "Spawn failed",
            ["poll.hud.failure.notInGame"] = "Not in a game",
            ["poll.hud.failure.notHost"] = "Host-only spawn",
            ["poll.hud.failure.shipNotLanded"] = "Ship has not landed",
            ["poll.hud.failure.blocked"] = "Enemy is blocklisted",
            ["poll.hud.failure.nestMissing"] = "Required nest is unavailable",
            ["poll.hud.failure.cooldown"] = "Spawn cooldown active",
            ["poll.hud.failure.enemyCap"] = "Live enemy cap reached",
            ["poll.hud.failure.enemyLimit"] = "Enemy limit reached",
            ["poll.hud.failure.noPlayer"] = "No eligible player",
            ["poll.hud.failure.noWalkableSpot"] = "No walkable spawn location",
            ["poll.hud.failure.itemNoPlayer"] = "No eligible player for the item",
            ["poll.hud.failure.itemBlocked"] = "Item is blocklisted",
            ["poll.hud.failure.itemSpawnFailed"] = "The item could not be spawned",
            ["deadvoice.hud.open"] = "THE LIVING CAN HEAR YOU - {0}s",
            ["deadvoice.hud.closed"] = "The living can't hear you | Next window: {0}",
            ["deadvoice.hud.others"] = "Dead voices are on: {0} ({1}s)",
        };

        // Translation table. Sentences/labels only — item names use the dictionary below, enemy names use TurkishEnemyNames.
        private static readonly Dictionary<string, string> Turkish = new Dictionary<string, string>
        {
            ["tip.spawn.header"] = "{0}",
            ["tip.spawn.body"] = "{0}",
            ["poll.open.header"] = "ANKET: !1 veya !2 yaz",
            ["poll.open.body"] = "1) {0}\n2) {1}",
            ["poll.vote.summary"] = "1) {0} - {1} oy; 2) {2} - {3} oy",
            ["poll.result.file.winner"] = "ANKET SONUCU - {0} kazandi; {1}",
            ["poll.result.file.skipped"] = "ANKET SONUCU - atlandi (oy yok)",
            ["poll.result.tip.winner.header"] = "ANKET: {0} kazandi",
            ["poll.result.tip.skipped.header"] = "ANKET: atlandi",
            ["poll.result.tip.skipped.body"] = "Oy yok; anket atlandi. {0}",
            ["poll.spawn.failed"] = "\n{0} olusturulamadi: {1}",
            ["poll.file.open"] = "ANKET - {0} sn kaldi\n1) {1} - {2} oy\n2) {3} - {4} oy",
            ["poll.hud.title"] = "ANKET - {0} sn",
            ["poll.hud.option"] = "{0}  {1}  {2} oy (%{3})",
            ["poll.hud.option.leading"] = "<b>{0}</b>",
            ["poll.hud.command1"] = "!1",
            ["poll.hud.command2"] = "!2",
            ["poll.debug.option1"] = "Jester",
            ["poll.debug.option2"] = "Bracken",
            ["poll.hud.latest"] = "Son oy: {0} -> {1}",
            ["poll.hud.latest.none"] = "Son oy: -",
            ["poll.hud.result"] = "{0}\n{1}{2}",
            ["poll.hud.result.header"] = "SONUÇ",
            ["poll.hud.result.won"] = "{0} kazandi ({1} oy)",
            ["poll.hud.result.target"] = "\n{0} yakininda olustu",
            ["poll.hud.result.failure"] = "\n{0}",
            ["poll.hud.result.skipped"] = "{0}\n{1}",
            ["poll.hud.result.skipped.body"] = "Anket atlandi (oy yok)",
            ["poll.hud.failure.general"] = "Olusturulamadi",
            ["poll.hud.failure.notInGame"] = "Oyunda degil",
            ["poll.hud.failure.notHost"] = "Sadece host olusturabilir",
            ["poll.hud.failure.shipNotLanded"] = "Gemi henüz inmedi",
            ["poll.hud.failure.blocked"] = "Yaratik engelli listede",
            ["poll.hud.failure.nestMissing"] = "Gerekli yuva yok",
            ["poll.hud.failure.cooldown"] = "Bekleme süresi aktif",
            ["poll.hud.failure.enemyCap"] = "Canli yaratik siniri doldu",
            ["poll.hud.failure.enemyLimit"] = "Bu yaratik için limit doldu",
            ["poll.hud.failure.noPlayer"] = "Uygun oyuncu yok",
            ["poll.hud.failure.noWalkableSpot"] = "Uygun olusma noktasi yok",
            ["poll.hud.failure.itemNoPlayer"] = "Esya icin uygun oyuncu yok",
            ["poll.hud.failure.itemBlocked"] = "Esya engelli listede",
            ["poll.hud.failure.itemSpawnFailed"] = "Esya olusturulamadi",
            ["deadvoice.hud.open"] = "CANLILAR SENI DUYUYOR  -  {0} sn",
            ["deadvoice.hud.closed"] = "Canlilar seni duymuyor  |  Sonraki konusma: {0}",
            ["deadvoice.hud.others"] = "Olulerin sesi acik: {0}  ({1} sn)",
        };

        /// <summary>
        /// The case-insensitive comparer only affects direct indexing; EnemyName scans the pairs
        /// and compares Plugin.Norm results instead.
        /// </summary>
        internal static readonly Dictionary<string, string> TurkishEnemyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Flowerman"] = "Siyahi Adam", ["Centipede"] = "Headcrab", ["Crawler"] = "Sagir Kopek", ["Blob"] = "Slime",
            ["Girl"] = "Korkunc Kiz", ["MouthDog"] = "Kor Kopek", ["Spring"] = "SCP-173", ["Puffer"] = "Osuruk Bocegi",
            ["Lasso"] = "GIZLI IP YARATIGI", ["Bunker Spider"] = "Orumcek", ["Hoarding bug"] = "Habis Bocek",
            ["ForestGiant"] = "Dev", ["Earth Leviathan"] = "Dune Solucani", ["Baboon hawk"] = "Kus Maymun",
            ["Red Locust Bees"] = "Ari Kovani", ["Docile Locust Bees"] = "Sinekler", ["Nutcracker"] = "Findikkiran",
            ["Jester"] = "Muzik Kutusu", ["Masked"] = "Mimik", ["Butler"] = "Hizmetci", ["Maneater"] = "Minik Canavar",
            ["Clay Surgeon"] = "Makas Adam", ["RadMech"] = "OLUM ROBOTU", ["GiantKiwi"] = "Kivi Kusu",
            ["Stingray"] = "Vatoz Baligi", ["Manticoil"] = "Diger Kus", ["Feiopar"] = "Leopar",
            ["Cadaver Growths"] = "Bitki", ["Tulip Snake"] = "Lale Yilani"
        };

        /// <summary>
        /// The source text below is a const, so it is already available even though this field
        /// initializer runs before the text's declaration.
        /// </summary>
        internal static readonly Dictionary<string, string> TurkishItemNames = BuildTurkishItemNames();

        /// <summary>
        /// Parsed by BuildTurkishItemNames: lines that are blank or start with '#' are skipped, and
        /// each other line is split at its first '=' into an English key and a Turkish value.
        /// </summary>
        private const string TurkishItemNamesText = @"
# Turkish names for TelroNex poll items. One ""English game name = Turkish name"" per line.
# ASCII only (no g-breve, s-cedilla, dotless i, dotted I). Keys are matched ignoring case, spaces and punctuation.
Accident log 1 = Kaza Kaydi 1
Accident log 2 = Kaza Kaydi 2
Accident log 3 = Kaza Kaydi 3
Accident log 4 = Kaza Kaydi 4
Airhorn = Hava Kornasi
Alcohol Flask = Alkol Matarasi
Ammo = Mermi
Apparatus = Aparat
Beer can = Bira Kutusu
Bell = Zil
Belt bag = Kemer Cantasi
Big bolt = Buyuk Civata
Big dynamite = Buyuk Dinamit
Big nut = Buyuk Somun
Big red button = Buyuk Kirmizi Dugme
Big screw = Buyuk Vida
Binoculars = Durbun
Blue test tube = Mavi Deney Tupu
Bone = Kemik
Boombox = Teyp
Bottles = Siseler
Brain jar = Beyin Kavanozu
Branch = Dal
Broken engine = Bozuk Motor
Brush = Firca
Bucket = Kova
Cables = Kablolar
Can paint = Boya Kutusu
Candy = Sekerleme
Canteen = Matara
Car battery = Araba Akusu
Cash register = Yazar Kasa
Chainsaw = Motorlu Testere
Chemical container = Kimyasal Konteyner
Chemical jug = Kimyasal Bidon
Circuit board = Devre Karti
Circuit board container = Devre Karti Kutusu
Circular saw = Daire Testere
Clamp = Kiskac
Clock = Saat
Clown horn = Palyaco Kornasi
Comedy = Komedi Maskesi
Construction helmet = Insaat Bareti
Control pad = Kontrol Paneli
Cookie pan = Kurabiye Tepsisi
Copper gear = Bakir Disli
Copper wiring = Bakir Tel
Corner pipe = Dirsek Boru
Crankshaft = Krank Mili
Cunningham's visit = Cunningham Ziyareti
Dust pan = Faras
Dynamite = Dinamit
Ear = Kulak
Easter egg = Paskalya Yumurtasi
Egg = Yumurta
Egg beater = Yumurta Cirpici
Extension ladder = Uzatma Merdiveni
Fancy lamp = Sik Lamba
Fancy Painting = Sik Tablo
Fire extinguisher = Yangin Sondurucu
Fire hydrant = Yangin Muslugu
Flashlight = El Feneri
Flask = Deney Balonu
Flow pipe = Akis Borusu
Food can = Konserve
Foot = Ayak
Gameboy = Gameboy
Garbage = Cop
Garbage lid = Cop Kapagi
Geoffrey's log 3 = Geoffrey Kaydi 3
Gift = Hediye
Gloom logging poster = Gloom Kereste Posteri
Gold bar = Altin Kulce
Gold Mask = Altin Maske
Golden cup = Altin Kupa
Green test tube = Yesil Deney Tupu
Hairdryer = Sac Kurutma Makinesi
Hammer = Cekic
Hand = El
Hand drill = El Matkabi
Heart = Kalp
Hive = Kovan
Holy Water = Kutsal Su
Homemade flashbang = Ev Yapimi Flas Bombasi
IBaseball bat = Beyzbol Sopasi
IBrick = Tugla
IClock = Saat
IFan = Vantilator
IFireAxe = Yangin Baltasi
IKeyboard = Klavye
ILantern = Fener
ImmersiveAnvil = Ors
ImmersiveHammer = Cekic
ImmersivePlant = Saksi Bitkisi
Iron Gear = Demir Disli
Iron ingot = Demir Kulce
ISqueaky toy = Gicirdayan Oyuncak
IToolbox = Alet Cantasi
Jar of pickles = Tursu Kavanozu
Jerrycan = Benzin Bidonu
Jetpack = Jetpack
Key = Anahtar
Kitchen knife = Mutfak Bicagi
Knee = Diz
Large axle = Buyuk Aks
Large cable rolls = Buyuk Kablo Makaralari
Large chemical container = Buyuk Kimyasal Konteyner
Large lithium container = Buyuk Lityum Konteyner
Large plastic stock = Buyuk Plastik Stok
Large steel bars = Buyuk Celik Cubuklar
Large wire roll = Buyuk Tel Makarasi
Laser pointer = Lazer Isaretci
Library lamp = Kutuphane Lambasi
Lithium container = Lityum Konteyner
Lockpicker = Maymuncuk
Magic 7 ball = Sihirli 7 Topu
Magnifying glass = Buyutec
Maneater = Minik Canavar
Mapper = Harita Cihazi
Metal sheet = Metal Levha
Mug = Kupa
Nali Power Core = Nali Guc Cekirdegi
Nutcracker eye = Findikkiran Gozu
Old phone = Eski Telefon
Painting = Tablo
Perfume bottle = Parfum Sisesi
Pill bottle = Ilac Sisesi
Plastic cup = Plastik Bardak
Plastic fish = Plastik Balik
Plastic stock = Plastik Stok
Pliers = Pense
Plunger = Vantuz
Possessed walkie = Lanetli Telsiz
Pro-flashlight = Profesyonel El Feneri
Propane tank = Propan Tupu
Radar-booster = Radar Guclendirici
Red soda = Kirmizi Gazoz
Red test tube = Kirmizi Deney Tupu
Remote = Kumanda
Retro Toy = Retro Oyuncak
Ribcage = Kaburga Kafesi
Ring = Yuzuk
Robot arm = Robot Kol
Rubber chunk = Lastik Parcasi
Rubber Ducky = Lastik Ordek
Rubber roll = Lastik Makara
Saw blade = Testere Bicagi
Screwdriver = Tornavida
Shells = Sacma
Shotgun = Av Tufegi
Shovel = Kurek
Silent dynamite = Sessiz Dinamit
Sink = Lavabo
Small pipe = Kucuk Boru
Soccer ball = Futbol Topu
Socket Wrench = Lokma Anahtar
Spotlight = Spot Isigi
Spray paint = Sprey Boya
Steel Gear = Celik Disli
Steel ingot = Celik Kulce
Steering wheel = Direksiyon
Stick = Sopa
Stop sign = Dur Tabelasi
Stun grenade = Sok Bombasi
Suitcase = Bavul
Syringe = Siringa
Syringe gun = Siringa Tabancasi
Tape player log 1 = Kasetcalar Kaydi 1
Tape player log 2 = Kasetcalar Kaydi 2
Tape player log 3 = Kasetcalar Kaydi 3
Tape player log 4 = Kasetcalar Kaydi 4
Tape player protocol wipeout = Kasetcalar Protokol Silme
Tea kettle = Caydanlik
Teeth = Disler
Test tube = Deney Tupu
Test tube rack = Deney Tupu Standi
Toaster = Ekmek Kizartma Makinesi
Toilet paper = Tuvalet Kagidi
Tongue = Dil
Toothpaste = Dis Macunu
Top hat = Silindir Sapka
Torch = Mesale
Toy cube = Oyuncak Kup
Toy nutcracker = Oyuncak Findikkiran
Toy robot = Oyuncak Robot
Toy train = Oyuncak Tren
Traffic cone = Trafik Konisi
Tragedy = Trajedi Maskesi
TZP-Inhalant = TZP Inhalant
V-type engine = V Tipi Motor
Vent = Havalandirma
Walkie-talkie = Telsiz
Watering Can = Sulama Kabi
Weed killer = Ot Oldurucu
Wheel = Tekerlek
Whoopie cushion = Osuruk Minderi
Wine bottle = Sarap Sisesi
Wrench = Ingiliz Anahtari
Yellow test tube = Sari Deney Tupu
Yield sign = Yol Ver Tabelasi
Zap gun = Elektrik Tabancasi
Zed Dog = Zed Kopek
";

        /// <summary>
        /// Builds the item table once, during static initialization; keys are stored already passed
        /// through Plugin.Norm, so an ordinal comparer is enough when lookups normalize the same
        /// way.
        /// </summary>
        private static Dictionary<string, string> BuildTurkishItemNames()
        {
            Dictionary<string, string> table = new Dictionary<string, string>(StringComparer.Ordinal);
            // RemoveEmptyEntries drops the empty pieces left between '\r' and '\n', so CRLF and LF
            // line endings parse the same.
            foreach (string raw in TurkishItemNamesText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                int eq = line.IndexOf('=');
                // Skips lines with no '=' (-1) or with nothing before it (0); a value may still
                // contain '=' because only the first one splits.
                if (eq <= 0) continue;
                // Later lines overwrite earlier ones whose keys normalize to the same string, so
                // the last definition wins.
                table[Plugin.Norm(line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return table;
        }

        // Player-facing name for a game item. Falls back to the English name when the
        // active language is English or the item has no translation.
        internal static string ItemName(string internalName)
        {
            // Untranslated items and English mode both return the input unchanged, including null,
            // so callers always get some displayable name or the original null.
            if (Current == LanguageOption.Turkish && internalName != null
                && TurkishItemNames.TryGetValue(Plugin.Norm(internalName), out string tr))
                return tr;
            return internalName;
        }

        // Player-facing name for an enemy (uses TurkishEnemyNames).
        internal static string EnemyName(string internalName)
        {
            // Normalizes the input once, then compares it with each table key normalized the same
            // way; the first matching pair in enumeration order supplies the name.
            if (Current == LanguageOption.Turkish && internalName != null)
            {
                string key = Plugin.Norm(internalName);
                foreach (KeyValuePair<string, string> pair in TurkishEnemyNames)
                    if (Plugin.Norm(pair.Key) == key) return pair.Value;
            }
            return internalName;
        }

        /// <summary>
        /// Looks up a template and formats it. Turkish is tried first when active, then English,
        /// then the key itself, so an unknown key shows up verbatim instead of failing. For
        /// example, T("poll.hud.title", 12) in English gives "POLL - 12s", and in Turkish gives
        /// "ANKET - 12 sn". The result always goes through ForDefaultFont.
        /// </summary>
        internal static string T(string key, params object[] args)
        {
            string format = null;
            // When the Turkish lookup fails, TryGetValue leaves format null, which lets the
            // English fallback below run; HashSet.Add returns true only the first time, which
            // limits logging to once per key.
            if (Current == LanguageOption.Turkish
                && !Turkish.TryGetValue(key, out format)
                && LoggedMissingTurkishKeys.Add(key))
                MissingTranslationLogger?.Invoke($"Missing Turkish localization for key '{key}'; using English.");
            if (format == null) English.TryGetValue(key, out format);
            if (format == null) format = key;
            string text;
            // A null params array (an explicit T(key, null)) is replaced with an empty one. A
            // template asking for more arguments than given, such as "{3}" with two arguments,
            // throws FormatException and returns the raw template instead.
            try { text = string.Format(CultureInfo.CurrentCulture, format, args ?? Array.Empty<object>()); }
            catch (FormatException) { text = format; }
            return ForDefaultFont(text);
        }

        // Prepare a string for display with a given TMP font. After the default-font replacements, letters the font lacks
        // fall back to their plain Latin equivalent (ç->c, ö->o, ü->u, Ç->C, Ö->O, Ü->U) so they never render as missing/tofu.
        internal static string ForFont(string text, TMP_FontAsset font)
        {
            // Default-font replacements always apply first, so ğ, ş, ı and İ are mapped to Latin
            // letters whatever the given font contains.
            string defaultFontText = ForDefaultFont(text);
            // With no font to check, only the default-font mapping applies.
            if (font == null) return defaultFontText;
            StringBuilder sb = new StringBuilder(defaultFontText.Length);
            foreach (char c in defaultFontText)
            {
                // Characters the font can draw are kept as they are; only missing ones reach the
                // fallback switch.
                if (font.HasCharacter(c))
                {
                    sb.Append(c);
                    continue;
                }
                // For example, "SONUÇ" with a font lacking 'Ç' becomes "SONUC". Missing characters
                // outside this list are appended unchanged.
                switch (c)
                {
                    case 'ç': sb.Append('c'); break;
                    case 'ö': sb.Append('o'); break;
                    case 'ü': sb.Append('u'); break;
                    case 'Ç': sb.Append('C'); break;
                    case 'Ö': sb.Append('O'); break;
                    case 'Ü': sb.Append('U'); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        // Prepare a string for display using the game's default TMP font, where Turkish-only letters (ğ ş ı İ) are missing.
        internal static string ForDefaultFont(string text)
        {
            // Returns "" for null and the same empty string for "", so callers never receive null.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Maps unconditionally without checking any font, so "İçin" becomes "Için"; ç, ö
                // and ü are left for ForFont to handle.
                switch (c)
                {
                    case 'ğ': sb.Append('g'); break;
                    case 'Ğ': sb.Append('G'); break;
                    case 'ş': sb.Append('s'); break;
                    case 'Ş': sb.Append('S'); break;
                    case 'ı': sb.Append('i'); break;
                    case 'İ': sb.Append('I'); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }

    // Shared gate for the optional, purely cosmetic features.
    // CustomTitle additionally requires the menu custom title switch.
    internal static class OptionalContent
    {
        /// <summary>
        /// Both entries stay null until Configure runs, and until then every gate reads false.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> _enabled, _menuCustomTitle;
        internal static bool Enabled { get => _enabled != null && _enabled.Value; }
        /// <summary>
        /// True only when the main switch and the title switch are both on; the title switch alone
        /// is not enough.
        /// </summary>
        internal static bool CustomTitle { get => Enabled && _menuCustomTitle != null && _menuCustomTitle.Value; }

        /// <summary>
        /// Stores the config entries themselves rather than their values, so later changes to
        /// either setting take effect on the next property read.
        /// </summary>
        internal static void Configure(BepInEx.Configuration.ConfigEntry<bool> enabled, BepInEx.Configuration.ConfigEntry<bool> menuCustomTitle)
        {
            _enabled = enabled;
            _menuCustomTitle = menuCustomTitle;
        }
    }

    /// <summary>Shared Netcode.NetworkManager boundary for NamedMessage and FastBuffer calls.</summary>
    internal static class DalvatixNet
    {
        /// <summary>
        /// Messages already logged, keyed by operation plus the exception's full text, so a
        /// repeated failure is logged once.
        /// </summary>
        private static readonly HashSet<string> LoggedErrors = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Handlers the caller wants, by message name; this survives reconnects so they can be
        /// registered again with a new messaging manager.
        /// </summary>
        private static readonly Dictionary<string, Unity.Netcode.CustomMessagingManager.HandleNamedMessageDelegate> MessageHandlers = new Dictionary<string, Unity.Netcode.CustomMessagingManager.HandleNamedMessageDelegate>(StringComparer.Ordinal);
        /// <summary>
        /// Names currently registered with _messagingManager; this set is kept separate from
        /// MessageHandlers so registration can be redone after a swap without losing the wanted
        /// set.
        /// </summary>
        private static readonly HashSet<string> RegisteredMessageNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The last NetworkManager.Singleton seen by EnsureManager; IsConnected and the send
        /// methods use this cached value.
        /// </summary>
        private static Unity.Netcode.NetworkManager _manager;
        private static Unity.Netcode.CustomMessagingManager _messagingManager;
        private static Action<ulong> _clientConnectedHandler;
        private static Action<string> _log;
        /// <summary>
        /// Tracks whether _clientConnectedHandler is subscribed, so it is never added twice or
        /// removed when it was never added.
        /// </summary>
        private static bool _clientConnectedRegistered;
        /// <summary>
        /// Whether _manager was listening at the last check; changes in this flag drive the
        /// LobbyGeneration increments.
        /// </summary>
        private static bool _wasListening;
        /// <summary>
        /// Increments each time listening starts or stops. A host that starts, shuts down and then
        /// joins another session takes it through 1, 2 and 3, so a value saved earlier shows
        /// whether the session has changed since.
        /// </summary>
        private static int _lobbyGeneration;

        /// <summary>
        /// Reads the live singleton rather than _manager, so it stays current even before Update
        /// has run.
        /// </summary>
        internal static bool IsHost { get { try { Unity.Netcode.NetworkManager m = Unity.Netcode.NetworkManager.Singleton; return m != null && m.IsServer; } catch (Exception e) { LogErrorOnce("host status", e); return false; } } }
        /// <summary>
        /// True only for a listening client that is not also the server, so a host reports false.
        /// </summary>
        internal static bool IsClient { get { try { Unity.Netcode.NetworkManager m = Unity.Netcode.NetworkManager.Singleton; return m != null && m.IsListening && m.IsClient && !m.IsServer; } catch (Exception e) { LogErrorOnce("client status", e); return false; } } }
        /// <summary>
        /// Based on the cached _manager, so it reflects the manager seen at the last Update or
        /// register call.
        /// </summary>
        internal static bool IsConnected { get { try { return _manager != null && _manager.IsListening; } catch (Exception e) { LogErrorOnce("connection status", e); return false; } } }
        internal static int LobbyGeneration { get { return _lobbyGeneration; } }

        /// <summary>
        /// Can be called repeatedly: each call first matches the cached state to the current
        /// manager, then registers only names not yet registered. The client-connected callback is
        /// subscribed only while listening. Passing a different or null clientConnectedHandler
        /// removes the old subscription first.
        /// </summary>
        internal static void Update(string messageName, Unity.Netcode.CustomMessagingManager.HandleNamedMessageDelegate messageHandler,
            Action<ulong> clientConnectedHandler, Action<string> log)
        {
            // A null log keeps the previous logger instead of clearing it.
            if (log != null) _log = log;
            try
            {
                // Must run before registration so that handlers left from a replaced or stopped
                // manager are dropped and the new messaging manager is cached.
                EnsureManager();
                SetMessageHandler(messageName, messageHandler);
                RegisterMessageHandlers();
                if (_manager == null || !_manager.IsListening) return;
                // Delegate equality compares method and target, so passing the same method group
                // on the same object does not cause a resubscribe.
                if (!Equals(_clientConnectedHandler, clientConnectedHandler))
                {
                    UnregisterClientConnectedHandler();
                    _clientConnectedHandler = clientConnectedHandler;
                }
                if (!_clientConnectedRegistered && _clientConnectedHandler != null)
                {
                    _manager.OnClientConnectedCallback += _clientConnectedHandler;
                    _clientConnectedRegistered = true;
                }
            }
            catch (Exception e) { LogErrorOnce("network update", e); }
        }

        /// <summary>
        /// Same handler reconciliation as Update, without touching the client-connected callback;
        /// if the manager is not listening yet, the handler is stored and registered by a later
        /// call.
        /// </summary>
        internal static void RegisterNamedMessageHandler(string messageName,
            Unity.Netcode.CustomMessagingManager.HandleNamedMessageDelegate messageHandler, Action<string> log)
        {
            if (log != null) _log = log;
            try
            {
                EnsureManager();
                SetMessageHandler(messageName, messageHandler);
                RegisterMessageHandlers();
            }
            catch (Exception e) { LogErrorOnce("register named-message handler", e); }
        }
        /// <summary>
        /// Netcode gives the server client id 0, so on a pure client only messages from id 0 pass;
        /// on a host this is always false.
        /// </summary>
        internal static bool IsMessageFromServer(ulong senderClientId) { try { return IsConnected && !IsHost && senderClientId == 0UL; } catch (Exception e) { LogErrorOnce("server sender check", e); return false; } }

        /// <summary>
        /// Only the listening server may send, and client id 0 is refused because it is the server
        /// itself; failures return false instead of throwing.
        /// </summary>
        internal static bool SendToClient(string messageName, ulong clientId, Unity.Netcode.FastBufferWriter writer,
            Unity.Netcode.NetworkDelivery delivery)
        {
            try
            {
                if (_manager == null || !_manager.IsListening || !_manager.IsServer || clientId == 0UL || _manager.CustomMessagingManager == null) return false;
                _manager.CustomMessagingManager.SendNamedMessage(messageName, clientId, writer, delivery);
                return true;
            }
            catch (Exception e) { LogErrorOnce("send to client", e); return false; }
        }

        internal static bool SendToAll(string messageName, Unity.Netcode.FastBufferWriter writer, Unity.Netcode.NetworkDelivery delivery)
        {
            try
            {
                if (_manager == null || !_manager.IsListening || !_manager.IsServer || _manager.CustomMessagingManager == null) return false;
                _manager.CustomMessagingManager.SendNamedMessageToAll(messageName, writer, delivery);
                return true;
            }
            catch (Exception e) { LogErrorOnce("send to all clients", e); return false; }
        }
        /// <summary>
        /// Sends the same writer to each connected client except id 0. One client's failure is
        /// logged and the loop continues, and the result is false if any send failed.
        /// </summary>
        internal static bool SendToClientsExceptServer(string messageName, Unity.Netcode.FastBufferWriter writer,
            Unity.Netcode.NetworkDelivery delivery)
        {
            try
            {
                if (_manager == null || !_manager.IsListening || !_manager.IsServer || _manager.CustomMessagingManager == null) return false;
                bool ok = true;
                foreach (ulong id in _manager.ConnectedClientsIds)
                {
                    if (id == 0UL) continue;
                    try { _manager.CustomMessagingManager.SendNamedMessage(messageName, id, writer, delivery); }
                    catch (Exception e) { LogErrorOnce("send to client " + id, e); ok = false; }
                }
                return ok;
            }
            catch (Exception e) { LogErrorOnce("send to clients", e); return false; }
        }

        /// <summary>
        /// Unlike a manager swap, this also clears the wanted handlers, so they must be supplied
        /// again after shutdown. The generation advances only if a session was active.
        /// </summary>
        internal static void Shutdown()
        {
            try { bool endedLobby = _wasListening; Unregister(true); _manager = null; _wasListening = false; if (endedLobby) _lobbyGeneration++; }
            catch (Exception e) { LogErrorOnce("shutdown", e); }
        }

        /// <summary>
        /// Handles three changes in turn: a different singleton (dropping old registrations), a
        /// change in listening state (bumping the generation), and a different messaging manager
        /// (so every name is registered again).
        /// </summary>
        private static void EnsureManager()
        {
            Unity.Netcode.NetworkManager current = Unity.Netcode.NetworkManager.Singleton;
            if (!ReferenceEquals(_manager, current))
            {
                // If the old manager was listening, leaving it ends a session; if the new one is
                // listening, the check below counts a new session as well.
                bool endedLobby = _wasListening;
                Unregister(false);
                _manager = current;
                _wasListening = false;
                if (endedLobby) _lobbyGeneration++;
            }
            bool listening = _manager != null && _manager.IsListening;
            if (!listening)
            {
                // Listening stopped on the same manager: registrations are dropped and the session
                // counts as ended.
                if (_wasListening) { Unregister(false); _wasListening = false; _lobbyGeneration++; }
                return;
            }
            if (!_wasListening)
            {
                _wasListening = true;
                _lobbyGeneration++;
            }
            Unity.Netcode.CustomMessagingManager manager = _manager.CustomMessagingManager;
            // After Unregister the cached messaging manager is null, so reconnecting always lands
            // here and RegisterMessageHandlers registers every name again.
            if (!ReferenceEquals(_messagingManager, manager))
            {
                UnregisterMessageHandlers();
                _messagingManager = manager;
            }
        }
        private static void SetMessageHandler(string messageName, Unity.Netcode.CustomMessagingManager.HandleNamedMessageDelegate messageHandler)
        {
            // Null or empty names and null handlers are ignored, so this cannot be used to remove
            // a handler.
            if (string.IsNullOrEmpty(messageName) || messageHandler == null) return;
            if (MessageHandlers.TryGetValue(messageName, out Unity.Netcode.CustomMessagingManager.HandleNamedMessageDelegate existing)
                && Equals(existing, messageHandler)) return;
            // Replacing a handler first unregisters the old one, so RegisterMessageHandlers sees
            // the name as unregistered and registers the new delegate.
            UnregisterMessageHandler(messageName);
            MessageHandlers[messageName] = messageHandler;
        }

        private static void RegisterMessageHandlers()
        {
            // Does nothing unless listening with a messaging manager; the wanted handlers stay
            // stored until a later call succeeds.
            if (_manager == null || !_manager.IsListening || _messagingManager == null) return;
            foreach (KeyValuePair<string, Unity.Netcode.CustomMessagingManager.HandleNamedMessageDelegate> handler in MessageHandlers)
            {
                if (RegisteredMessageNames.Contains(handler.Key)) continue;
                _messagingManager.RegisterNamedMessageHandler(handler.Key, handler.Value);
                RegisteredMessageNames.Add(handler.Key);
            }
        }

        private static void Unregister(bool clearHandlers)
        {
            // Handlers are removed while _messagingManager and _manager are still set, because the
            // removal calls go through them; nulling first would leave them registered.
            UnregisterMessageHandlers();
            UnregisterClientConnectedHandler();
            _messagingManager = null;
            _clientConnectedHandler = null;
            if (clearHandlers) MessageHandlers.Clear();
        }
        private static void UnregisterMessageHandlers()
        {
            // Iterates over a copy because UnregisterMessageHandler removes names from the set,
            // and changing a HashSet while enumerating it throws.
            foreach (string messageName in new List<string>(RegisteredMessageNames)) UnregisterMessageHandler(messageName);
        }

        private static void UnregisterMessageHandler(string messageName)
        {
            if (!RegisteredMessageNames.Contains(messageName)) return;
            try { _messagingManager?.UnregisterNamedMessageHandler(messageName); }
            catch (Exception e) { LogErrorOnce("unregister named-message handler", e); }
            // The name is removed even if the unregister call threw, so the bookkeeping does not
            // count it as registered afterwards.
            RegisteredMessageNames.Remove(messageName);
        }

        private static void UnregisterClientConnectedHandler()
        {
            if (!_clientConnectedRegistered) return;
            try { if (_manager != null && _clientConnectedHandler != null) _manager.OnClientConnectedCallback -= _clientConnectedHandler; }
            catch (Exception e) { LogErrorOnce("unregister client-connected handler", e); }
            // Cleared even after a failed removal, so the next Update subscribes again.
            _clientConnectedRegistered = false;
        }

        private static void LogErrorOnce(string operation, Exception exception)
        {
            // The full exception text is part of the key, so the same operation failing with a
            // different message or stack is logged again.
            string message = operation + ": " + (exception == null ? null : exception.ToString());
            // Exceptions from the logger itself are swallowed; a message recorded while _log is
            // null is never logged later.
            try { if (LoggedErrors.Add(message)) _log?.Invoke(message); }
            catch { }
        }
    }
}
