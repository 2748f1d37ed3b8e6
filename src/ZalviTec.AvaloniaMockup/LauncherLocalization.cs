/*
 * Turns a text key and the chosen language into a display string. A static table maps each key to
 * an array indexed by position in LauncherLanguageStore.Options, and each instance keeps one index
 * into that table. SetLanguage moves the index by language code, LanguageCode reads the code back,
 * and Text picks the entry and fills its placeholders. Instances share the table but not the
 * language, so two instances can show different languages at once. Until SetLanguage succeeds, an
 * instance shows English, which is index 0.
 */
using System.Globalization;
using ZalviTec.Core;

namespace ZalviTec.App.Localization;

/// <summary>
/// The launcher's texts. Each key holds one text per language, in the order of
/// LauncherLanguageStore.Options: en, de, fr, it, pl, pt, ru, es, tr, nl, br. The texts stay
/// inside the bitmap font's glyph set (BitmapLabel.CanRender).
/// </summary>
public sealed class LauncherLocalization
{
    /// <summary>
    /// Only the position in each array ties a text to a language: entry n belongs to Options[n]. A
    /// new language therefore needs a new entry at the same index in every array, and an array with
    /// fewer entries throws IndexOutOfRangeException for the languages past its end. Placeholders
    /// are string.Format items that Text fills using the invariant culture. For example,
    /// Text("VersionReady", "1.2", 40) gives "Version 1.2 ready, 40 files downloaded" in English. A
    /// text holding {0} throws FormatException when no argument is passed, and a literal brace
    /// inside a text must be doubled.
    /// </summary>
    private static readonly Dictionary<string, string[]> Texts = new()
    {
        ["EnterCredentials"] = ["Enter your account details", "Gib deine Kontodaten ein", "Saisissez vos identifiants", "Inserisci i dati del tuo account", "Wpisz dane swojego konta", "Introduza os dados da sua conta", "Введите данные учётной записи", "Introduce los datos de tu cuenta", "Hesap bilgilerinizi girin", "Voer je accountgegevens in", "Digite os dados da sua conta"],
        ["SigningIn"] = ["Signing in...", "Anmeldung läuft...", "Connexion en cours...", "Accesso in corso...", "Logowanie...", "A iniciar sessão...", "Вход...", "Iniciando sesión...", "Giriş yapılıyor...", "Bezig met aanmelden...", "Entrando..."],
        ["CheckUpdates"] = ["Checking for updates", "Suche nach Updates", "Recherche de mises à jour", "Ricerca aggiornamenti", "Sprawdzanie aktualizacji", "A procurar atualizações", "Проверка обновлений", "Buscando actualizaciones", "Güncellemeler denetleniyor", "Controleren op updates", "Verificando atualizações"],
        ["DownloadFiles"] = ["Downloading files", "Dateien werden heruntergeladen", "Téléchargement des fichiers", "Download dei file", "Pobieranie plików", "A transferir ficheiros", "Загрузка файлов", "Descargando archivos", "Dosyalar indiriliyor", "Bestanden downloaden", "Baixando arquivos"],
        ["InstallFiles"] = ["Installing files", "Dateien werden installiert", "Installation des fichiers", "Installazione dei file", "Instalowanie plików", "A instalar ficheiros", "Установка файлов", "Instalando archivos", "Dosyalar yükleniyor", "Bestanden installeren", "Instalando arquivos"],
        ["Ready"] = ["Ready to play", "Bereit zum Spielen", "Prêt à jouer", "Pronto per giocare", "Gotowe do gry", "Pronto a jogar", "Готово к игре", "Listo para jugar", "Oynamaya hazır", "Klaar om te spelen", "Pronto para jogar"],
        ["VersionReady"] = ["Version {0} ready, {1} files downloaded", "Version {0} bereit, {1} Dateien geladen", "Version {0} prête, {1} fichiers téléchargés", "Versione {0} pronta, {1} file scaricati", "Wersja {0} gotowa, pobrane pliki: {1}", "Versão {0} pronta, {1} ficheiros transferidos", "Версия {0} готова, загружено файлов: {1}", "Versión {0} lista, {1} archivos descargados", "Sürüm {0} hazır, {1} dosya indirildi", "Versie {0} klaar, {1} bestanden gedownload", "Versão {0} pronta, {1} arquivos baixados"],
        ["RestartUpdate"] = ["Launcher updated, restarting", "Launcher aktualisiert, Neustart", "Lanceur mis à jour, redémarrage", "Launcher aggiornato, riavvio", "Launcher zaktualizowany, restart", "Launcher atualizado, a reiniciar", "Лаунчер обновлён, перезапуск", "Launcher actualizado, reiniciando", "Başlatıcı güncellendi, yeniden başlatılıyor", "Launcher bijgewerkt, herstarten", "Launcher atualizado, reiniciando"],
        ["PreviewReady"] = ["Preview ready", "Vorschau bereit", "Aperçu prêt", "Anteprima pronta", "Podgląd gotowy", "Pré-visualização pronta", "Просмотр готов", "Vista previa lista", "Önizleme hazır", "Voorbeeld klaar", "Prévia pronta"],
        ["MissingCredentials"] = ["Enter your username and password", "Gib Benutzername und Passwort ein", "Saisissez identifiant et mot de passe", "Inserisci nome utente e password", "Wpisz nazwę użytkownika i hasło", "Introduza o utilizador e a palavra-passe", "Введите имя пользователя и пароль", "Introduce usuario y contraseña", "Kullanıcı adı ve şifre girin", "Voer gebruikersnaam en wachtwoord in", "Digite usuário e senha"],
        ["RateLimited"] = ["Too many attempts. Try again in {0} s", "Zu viele Versuche. Erneut in {0} s", "Trop de tentatives. Réessayez dans {0} s", "Troppi tentativi. Riprova tra {0} s", "Zbyt wiele prób. Spróbuj za {0} s", "Demasiadas tentativas. Tente em {0} s", "Слишком много попыток. Повтор через {0} с", "Demasiados intentos. Reintenta en {0} s", "Çok fazla deneme. {0} sn sonra deneyin", "Te veel pogingen. Opnieuw over {0} s", "Muitas tentativas. Tente em {0} s"],
        ["InvalidCredentials"] = ["Wrong username or password", "Falscher Benutzername oder falsches Passwort", "Identifiant ou mot de passe incorrect", "Nome utente o password errati", "Błędna nazwa użytkownika lub hasło", "Utilizador ou palavra-passe incorretos", "Неверное имя пользователя или пароль", "Usuario o contraseña incorrectos", "Kullanıcı adı veya şifre yanlış", "Onjuiste gebruikersnaam of wachtwoord", "Usuário ou senha incorretos"],
        ["AccountPlaying"] = ["This account is already playing", "Dieses Konto spielt bereits", "Ce compte est déjà en jeu", "Questo account sta già giocando", "To konto już gra", "Esta conta já está a jogar", "Этот аккаунт уже в игре", "Esta cuenta ya está jugando", "Bu hesap zaten oyunda", "Dit account speelt al", "Esta conta já está jogando"],
        ["LoginNotAllowed"] = ["Sign-in is not allowed for this account", "Anmeldung für dieses Konto nicht erlaubt", "Connexion non autorisée pour ce compte", "Accesso non consentito per questo account", "Logowanie na to konto jest niedozwolone", "Início de sessão não permitido para esta conta", "Вход для этого аккаунта запрещён", "Inicio de sesión no permitido para esta cuenta", "Bu hesapla giriş yapılamaz", "Aanmelden is niet toegestaan voor dit account", "Login não permitido para esta conta"],
        ["AccessBlocked"] = ["Access blocked", "Zugriff gesperrt", "Accès bloqué", "Accesso bloccato", "Dostęp zablokowany", "Acesso bloqueado", "Доступ заблокирован", "Acceso bloqueado", "Erişim engellendi", "Toegang geblokkeerd", "Acesso bloqueado"],
        ["ServiceUnavailable"] = ["Service unavailable, try again later", "Dienst nicht verfügbar, später erneut versuchen", "Service indisponible, réessayez plus tard", "Servizio non disponibile, riprova più tardi", "Usługa niedostępna, spróbuj później", "Serviço indisponível, tente mais tarde", "Сервис недоступен, попробуйте позже", "Servicio no disponible, inténtalo más tarde", "Hizmet kullanılamıyor, daha sonra deneyin", "Dienst niet beschikbaar, probeer het later", "Serviço indisponível, tente mais tarde"],
        ["SessionExpired"] = ["Session expired, sign in again", "Sitzung abgelaufen, bitte neu anmelden", "Session expirée, reconnectez-vous", "Sessione scaduta, accedi di nuovo", "Sesja wygasła, zaloguj się ponownie", "Sessão expirada, inicie sessão novamente", "Сессия истекла, войдите снова", "Sesión caducada, vuelve a iniciar sesión", "Oturum sona erdi, tekrar giriş yapın", "Sessie verlopen, meld je opnieuw aan", "Sessão expirada, entre novamente"],
        ["RequestRejected"] = ["The server rejected the request", "Der Server hat die Anfrage abgelehnt", "Le serveur a refusé la requête", "Il server ha rifiutato la richiesta", "Serwer odrzucił żądanie", "O servidor recusou o pedido", "Сервер отклонил запрос", "El servidor rechazó la solicitud", "Sunucu isteği reddetti", "De server heeft het verzoek geweigerd", "O servidor recusou a solicitação"],
        ["InvalidResponse"] = ["The server sent an invalid response", "Ungültige Antwort vom Server", "Réponse du serveur invalide", "Risposta del server non valida", "Nieprawidłowa odpowiedź serwera", "Resposta inválida do servidor", "Некорректный ответ сервера", "Respuesta del servidor no válida", "Sunucudan geçersiz yanıt", "Ongeldig antwoord van de server", "Resposta inválida do servidor"],
        ["Cancelled"] = ["Cancelled", "Abgebrochen", "Annulé", "Annullato", "Anulowano", "Cancelado", "Отменено", "Cancelado", "İptal edildi", "Geannuleerd", "Cancelado"],
        ["SettingsError"] = ["Settings error: {0}", "Fehler in den Einstellungen: {0}", "Erreur de paramètres : {0}", "Errore nelle impostazioni: {0}", "Błąd ustawień: {0}", "Erro nas definições: {0}", "Ошибка настроек: {0}", "Error de configuración: {0}", "Ayar hatası: {0}", "Fout in instellingen: {0}", "Erro nas configurações: {0}"],
        ["LanguageError"] = ["Could not save the language: {0}", "Sprache nicht gespeichert: {0}", "Langue non enregistrée : {0}", "Lingua non salvata: {0}", "Nie zapisano języka: {0}", "Idioma não guardado: {0}", "Язык не сохранён: {0}", "No se guardó el idioma: {0}", "Dil kaydedilemedi: {0}", "Taal niet opgeslagen: {0}", "Idioma não salvo: {0}"],
        ["LaunchError"] = ["Game error: {0}", "Spielfehler: {0}", "Erreur du jeu : {0}", "Errore del gioco: {0}", "Błąd gry: {0}", "Erro do jogo: {0}", "Ошибка игры: {0}", "Error del juego: {0}", "Oyun hatası: {0}", "Spelfout: {0}", "Erro do jogo: {0}"],
        ["ChannelSaveError"] = ["Could not save the channel", "Kanal nicht gespeichert", "Canal non enregistré", "Canale non salvato", "Nie zapisano kanału", "Canal não guardado", "Канал не сохранён", "No se guardó el canal", "Kanal kaydedilemedi", "Kanaal niet opgeslagen", "Canal não salvo"],
        ["RememberError"] = ["Could not forget the saved account", "Gespeichertes Konto nicht entfernt", "Compte enregistré non supprimé", "Account salvato non rimosso", "Nie usunięto zapisanego konta", "Conta guardada não removida", "Сохранённый аккаунт не удалён", "No se borró la cuenta guardada", "Kayıtlı hesap silinemedi", "Opgeslagen account niet verwijderd", "Conta salva não removida"],
        ["SecureStorageUnavailable"] = ["Secure storage is unavailable", "Sicherer Speicher nicht verfügbar", "Stockage sécurisé indisponible", "Archivio sicuro non disponibile", "Bezpieczny magazyn niedostępny", "Armazenamento seguro indisponível", "Защищённое хранилище недоступно", "Almacenamiento seguro no disponible", "Güvenli depolama kullanılamıyor", "Beveiligde opslag niet beschikbaar", "Armazenamento seguro indisponível"],
        ["HeadingLogin"] = ["SIGN IN", "ANMELDEN", "CONNEXION", "ACCESSO", "LOGOWANIE", "INICIAR SESSÃO", "ВХОД", "INICIAR SESIÓN", "GİRİŞ", "AANMELDEN", "ENTRAR"],
        ["HeadingUpdating"] = ["UPDATING", "AKTUALISIERUNG", "MISE À JOUR", "AGGIORNAMENTO", "AKTUALIZACJA", "A ATUALIZAR", "ОБНОВЛЕНИЕ", "ACTUALIZANDO", "GÜNCELLENİYOR", "BIJWERKEN", "ATUALIZANDO"],
        ["HeadingReady"] = ["READY", "BEREIT", "PRÊT", "PRONTO", "GOTOWE", "PRONTO", "ГОТОВО", "LISTO", "HAZIR", "KLAAR", "PRONTO"],
        ["Login"] = ["SIGN IN", "ANMELDEN", "SE CONNECTER", "ACCEDI", "ZALOGUJ", "ENTRAR", "ВОЙТИ", "ENTRAR", "GİRİŞ YAP", "AANMELDEN", "ENTRAR"],
        ["Downloading"] = ["DOWNLOADING", "WIRD GELADEN", "TÉLÉCHARGEMENT", "DOWNLOAD", "POBIERANIE", "A TRANSFERIR", "ЗАГРУЗКА", "DESCARGANDO", "İNDİRİLİYOR", "DOWNLOADEN", "BAIXANDO"],
        ["Play"] = ["PLAY", "SPIELEN", "JOUER", "GIOCA", "GRAJ", "JOGAR", "ИГРАТЬ", "JUGAR", "OYNA", "SPELEN", "JOGAR"],
        ["Username"] = ["Username", "Benutzername", "Identifiant", "Nome utente", "Nazwa użytkownika", "Utilizador", "Имя пользователя", "Usuario", "Kullanıcı adı", "Gebruikersnaam", "Usuário"],
        ["Password"] = ["Password", "Passwort", "Mot de passe", "Password", "Hasło", "Palavra-passe", "Пароль", "Contraseña", "Şifre", "Wachtwoord", "Senha"],
        ["Language"] = ["Game language", "Spielsprache", "Langue du jeu", "Lingua del gioco", "Język gry", "Idioma do jogo", "Язык игры", "Idioma del juego", "Oyun dili", "Speltaal", "Idioma do jogo"],
        ["RememberMe"] = ["Remember me", "Angemeldet bleiben", "Se souvenir de moi", "Ricordami", "Zapamiętaj mnie", "Lembrar-me", "Запомнить меня", "Recordarme", "Beni hatırla", "Onthoud mij", "Lembrar de mim"],
        ["Cancel"] = ["Cancel", "Abbrechen", "Annuler", "Annulla", "Anuluj", "Cancelar", "Отмена", "Cancelar", "İptal", "Annuleren", "Cancelar"],
        ["LauncherVersion"] = ["Launcher {0}", "Launcher {0}", "Lanceur {0}", "Launcher {0}", "Launcher {0}", "Launcher {0}", "Лаунчер {0}", "Launcher {0}", "Başlatıcı {0}", "Launcher {0}", "Launcher {0}"],
    };

    /// <summary>
    /// Copied from Texts once, when the type is first initialized. It must stay below Texts,
    /// because static initializers run in the order they are written and Texts would still be null
    /// above it. Keys lets other code check that a key exists before calling Text, whose dictionary
    /// lookup throws KeyNotFoundException for an unknown key.
    /// </summary>
    public static IReadOnlySet<string> Keys { get; } = Texts.Keys.ToHashSet();

    /// <summary>
    /// Index into Options and into every text array, read by both LanguageCode and Text. It starts
    /// at 0, which is English, and only SetLanguage changes it, and only to an index it actually
    /// found. It therefore stays between 0 and Options.Count - 1, that is 0 to 10 for the eleven
    /// options.
    /// </summary>
    private int _language;

    /// <summary>
    /// Reads back the code at the current index: "ru" after SetLanguage("ru"), and "en" on a new
    /// instance. The value is always one of the Options codes, so LauncherLanguageStore.SaveAsync
    /// accepts it as it is.
    /// </summary>
    public string LanguageCode => LauncherLanguageStore.Options[_language].Code;

    /// <summary>
    /// Sets the language for every later Text call on this instance.
    /// LauncherLanguageStore.LoadAsync only returns an Options code or "en", so its result can be
    /// passed here without a check.
    /// </summary>
    public void SetLanguage(string code)
    {
        // Codes match by exact ordinal comparison. "ru" finds index 6, after which Text("Ready")
        // gives "Готово к игре"; "br" finds 10 and gives "Pronto para jogar", while "pt" finds 5
        // and gives "Pronto a jogar". "RU" or "pt-BR" give -1.
        var index = LauncherLanguageStore.Options.Select(option => option.Code).ToList().IndexOf(code);
        // The throw expression runs before the assignment, so a failed lookup leaves _language
        // unchanged. A caller that catches the ArgumentOutOfRangeException goes on showing the
        // earlier language.
        _language = index >= 0 ? index : throw new ArgumentOutOfRangeException(nameof(code));
    }

    /// <summary>
    /// The text of key in the current language, with {0}, {1} ... filled from args.
    /// </summary>
    public string Text(string key, params object?[] args)
        => string.Format(CultureInfo.InvariantCulture, Texts[key][_language], args);
}
