/*
 * Holds the interface language in one shared instance and turns English source strings into that
 * language. Translate returns English text untouched when English is chosen, otherwise checks the
 * built-in Table, then the language pack, then falls back to the English text. Setting Language
 * notifies indexer bindings first, then the Language property, then LanguageChanged, so bound text
 * has been refreshed before event listeners run. Resolve and IdOf map between stored language
 * codes and the enum through the Languages list.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Molds.Desktop.Services;

/// <summary>
/// A language MOLDS ships for.
/// </summary>
public sealed record MoldsLanguageDefinition(MoldsLanguage Language, string Id, string NativeName);

/// <summary>
/// One language for the whole desktop interface. Strings not found in the
/// built-in table are looked up in <see cref="MoldsLanguagePack" />, and fall
/// back to English when neither has them.
/// </summary>
public sealed class MoldsLocalization : INotifyPropertyChanged
{
    /// <summary>
    /// Shared instance that bindings and services read. Its language starts at the enum's default
    /// value until Language is assigned.
    /// </summary>
    public static MoldsLocalization Instance { get; } = new();

    private MoldsLanguage _language;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised after <see cref="PropertyChanged" />.
    /// </summary>
    public event EventHandler? LanguageChanged;

    /// <summary>
    /// Every language MOLDS ships for, in the order shown in the picker.
    /// </summary>
    public static IReadOnlyList<MoldsLanguageDefinition> Languages { get; } =
    [
        new(MoldsLanguage.English, "en", "English (International)"),
        new(MoldsLanguage.Portuguese, "pt", "Português (Portugal / Brasil)"),
        new(MoldsLanguage.French, "fr", "Français"),
        new(MoldsLanguage.German, "de", "Deutsch"),
        new(MoldsLanguage.Russian, "ru", "Русский"),
    ];

    /// <summary>
    /// Resolves a stored language code. Unrecognised values read as English, so a
    /// preinstall or a hand edited settings file cannot turn the UI unreadable.
    /// </summary>
    public static MoldsLanguage Resolve(string? id)
    {
        // Null, empty or whitespace-only codes read as English without searching the list.
        if (string.IsNullOrWhiteSpace(id))
        {
            return MoldsLanguage.English;
        }

        // The code is trimmed and compared ignoring case, so " PT " matches "pt" and gives
        // Portuguese. An unknown code such as "es" makes FirstOrDefault return null, the
        // null-conditional yields null, and the coalesce gives English.
        return Languages.FirstOrDefault(definition =>
            string.Equals(definition.Id, id.Trim(), StringComparison.OrdinalIgnoreCase))?.Language
            ?? MoldsLanguage.English;
    }

    /// <summary>
    /// First throws InvalidOperationException for any enum value that has no entry in Languages, so
    /// each language the setter can receive needs a definition there.
    /// </summary>
    public static string IdOf(MoldsLanguage language) => Languages.First(definition => definition.Language == language).Id;

    public MoldsLanguage Language
    {
        get => _language;
        set
        {
            // Assigning the current value again returns here, so no notifications are raised.
            if (_language == value)
            {
                return;
            }

            _language = value;
            // "Item[]" is the property name used to signal that indexer values changed. Raising it
            // makes every binding through this[...] re-read its string in the new language.
            PropertyChanged?.Invoke(this, new("Item[]"));
            // Raised after the indexer notification, so handlers of this event already see
            // translated text.
            PropertyChanged?.Invoke(this, new(nameof(Language)));
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Indexer binding. Strings on screen resolve through here by their English
    /// text, so switching language re-reads the same English keys through another
    /// table.
    /// </summary>
    public string this[string english] => Translate(english);

    public bool IsEnglish => _language == MoldsLanguage.English;

    public string Translate(string english)
    {
        // Null comes back as an empty string and empty comes back unchanged, so callers never
        // receive null.
        if (string.IsNullOrEmpty(english))
        {
            return english ?? string.Empty;
        }

        // English text is also the key, so it is returned without any table lookup.
        if (_language == MoldsLanguage.English)
        {
            return english;
        }

        // Keys compare ordinally, so "overview" does not match "Overview". A row holding an empty
        // string for the current language falls through to the pack instead of showing a blank.
        if (Table.TryGetValue(english, out Dictionary<MoldsLanguage, string>? row) &&
            row.TryGetValue(_language, out string? row_text) &&
            !string.IsNullOrEmpty(row_text))
        {
            return row_text;
        }

        // If the pack lookup gives null, either because no pack exists or because it lacks the
        // string, the English text is shown.
        return MoldsLanguagePack.For(_language)?.Translate(english) ?? english;
    }

    /// <summary>
    /// Title of a tweak for display, translated by its English text.
    /// </summary>
    public string TranslateTitle(string id, string english) => Translate(english);

    /// <summary>
    /// The id is not used here. Descriptions, like titles, are looked up only by their English
    /// text, so two tweaks with identical English text share one translation.
    /// </summary>
    public string TranslateDescription(string id, string english) => Translate(english);

    /// <summary>
    /// Builds one row of the table. English has no slot because Translate returns English text
    /// before reaching the table.
    /// </summary>
    private static Dictionary<MoldsLanguage, string> Row(string pt, string fr, string de, string ru) => new()
    {
        [MoldsLanguage.Portuguese] = pt,
        [MoldsLanguage.French] = fr,
        [MoldsLanguage.German] = de,
        [MoldsLanguage.Russian] = ru,
    };

    /// <summary>
    /// Keyed by the exact English text that views pass to the indexer. A label whose wording
    /// changes must change its key here too, or it falls back to the pack and then to English.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<MoldsLanguage, string>> Table =
        new(StringComparer.Ordinal)
        {
            ["Overview"] = Row("Visão geral", "Aperçu", "Übersicht", "Обзор"),
            ["Play"] = Row("Jogar", "Jouer", "Spielen", "Игра"),
            ["Tune"] = Row("Ajustar", "Régler", "Optimieren", "Настройка"),
            ["Hardware"] = Row("Hardware", "Matériel", "Hardware", "Оборудование"),
            ["History"] = Row("Histórico", "Historique", "Verlauf", "История"),
            ["Basic"] = Row("Básico", "Essentiel", "Standard", "Основное"),
            ["Privacy"] = Row("Privacidade", "Confidentialité", "Datenschutz", "Конфиденциальность"),
            ["Power"] = Row("Energia", "Alimentation", "Energie", "Питание"),
            ["Network"] = Row("Rede", "Réseau", "Netzwerk", "Сеть"),
            ["Advanced"] = Row("Avançado", "Avancé", "Erweitert", "Дополнительно"),
            ["Mitigations"] = Row("Mitigações", "Atténuations", "Gegenmaßnahmen", "Меры защиты"),
            ["Services"] = Row("Serviços", "Services", "Dienste", "Службы"),
            ["Apps"] = Row("Aplicações", "Applications", "Apps", "Приложения"),
            ["Appearance"] = Row("Aparência", "Apparence", "Darstellung", "Оформление"),
            ["Cleanup"] = Row("Limpeza", "Nettoyage", "Bereinigung", "Очистка"),
            ["Useful Programs"] = Row("Programas úteis", "Programmes utiles", "Nützliche Programme", "Полезные программы"),
            ["Mem & Storage"] = Row("Memória e discos", "Mémoire et stockage", "RAM & Laufwerke", "Память и накопители"),
            ["Settings"] = Row("Definições", "Paramètres", "Einstellungen", "Настройки"),
            ["Notifications"] = Row("Notificações", "Notifications", "Benachrichtigungen", "Уведомления"),
            ["Account"] = Row("Conta", "Compte", "Konto", "Аккаунт"),
            ["All"] = Row("Tudo", "Tout", "Alle", "Все"),
            ["Active"] = Row("Ativos", "Actifs", "Aktiv", "Активные"),
            ["Recommended"] = Row("Recomendados", "Recommandés", "Empfohlen", "Рекомендуемые"),
            ["Changed by MOLDS"] = Row("Alterados pelo MOLDS", "Modifiés par MOLDS", "Von MOLDS geändert", "Изменено MOLDS"),
            ["Mark all as read"] = Row("Marcar tudo como lido", "Tout marquer comme lu", "Alle als gelesen markieren", "Отметить все как прочитанное"),
            ["Refresh feed"] = Row("Atualizar", "Actualiser", "Aktualisieren", "Обновить"),
            ["Open Account"] = Row("Abrir conta", "Ouvrir le compte", "Konto öffnen", "Открыть аккаунт"),
            ["Play the intro"] = Row("Reproduzir a intro", "Lancer l’intro", "Intro abspielen", "Показать заставку"),
            ["Language"] = Row("Idioma", "Langue", "Sprache", "Язык"),
            ["About"] = Row("Acerca", "À propos", "Info", "О программе"),
            ["Manage Account"] = Row("Gerir conta", "Gérer le compte", "Konto verwalten", "Управление аккаунтом"),
            ["Animations"] = Row("Animações", "Animations", "Animationen", "Анимации"),
            ["Account & License"] = Row("Conta e licença", "Compte et licence", "Konto & Lizenz", "Аккаунт и лицензия"),
            ["Software Updates"] = Row("Atualizações", "Mises à jour", "Software-Updates", "Обновления"),
            ["System Alerts"] = Row("Alertas do sistema", "Alertes système", "Systemwarnungen", "Системные оповещения"),
            ["Check for Updates"] = Row("Procurar atualizações", "Rechercher des mises à jour", "Nach Updates suchen", "Проверить обновления"),
            ["Download Latest Update"] = Row("Transferir a atualização", "Télécharger la mise à jour", "Update herunterladen", "Скачать обновление"),
            ["Activate New Key"] = Row("Ativar nova chave", "Activer une nouvelle clé", "Neuen Schlüssel aktivieren", "Активировать новый ключ"),
            ["Open Driver Studio"] = Row("Abrir Driver Studio", "Ouvrir Driver Studio", "Driver Studio öffnen", "Открыть Driver Studio"),
            ["Open Play"] = Row("Abrir Play", "Ouvrir Play", "Play öffnen", "Открыть Play"),
        };
}
