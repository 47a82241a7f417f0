/*
 * Picks one of three languages from a culture's two-letter language code, then returns user-facing
 * text through static members of Loc. The language is fixed once in CurrentLanguage. Most members
 * pass their English, French and Spanish texts to the private selector T, which returns the one
 * for that language. Members with parameters format the values into all three texts before one is
 * chosen. Token members such as VmImageName and the Unit strings are returned on their own so
 * callers can insert them into other localized sentences.
 */
using System;
using System.Globalization;

namespace PelsaRia.Localization;

/// <summary>
/// Lightweight, dependency-free localization.
/// Detects the UI culture at process startup and exposes every user-facing string
/// as a static property in the right language (English / French / Spanish).
/// Falls back to English for any other language.
/// </summary>
public enum AppLanguage
{
    /// <summary>
    /// En is the first member, so it is the value 0 and default(AppLanguage). T's fallback arm maps
    /// it to the English text, along with any integer outside 0 to 2 cast to this enum.
    /// </summary>
    En,
    Fr,
    Es
}

/// <summary>
/// Holds no state besides CurrentLanguage. Because that value never changes, each member returns
/// the same text for the life of the process.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Only the neutral two-letter code is matched, so the region is ignored. fr-CA gives "fr" and
    /// maps to Fr, and es-MX maps to Es. de-DE, or the invariant culture whose code is "iv", falls
    /// back to En. Passing null reads CurrentUICulture at the time of the call.
    /// </summary>
    public static AppLanguage DetectLanguage(CultureInfo? culture = null)
    {
        // ToLowerInvariant keeps the comparison with "fr" and "es" independent of the current
        // culture's casing rules.
        var lang = (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName.ToLowerInvariant();
        return lang switch
        {
            "fr" => AppLanguage.Fr,
            "es" => AppLanguage.Es,
            _ => AppLanguage.En
        };
    }

    // Detected once at process startup from the OS UI culture.
    public static AppLanguage CurrentLanguage { get; } = DetectLanguage(CultureInfo.CurrentUICulture);

    /// <summary>
    /// All three arguments are evaluated before the switch runs, so every interpolated variant is
    /// formatted on every call even though two are discarded. Fr and Es pick their own text; En, or
    /// any other value, gets the English text.
    /// </summary>
    private static string T(string en, string fr, string es) => CurrentLanguage switch
    {
        AppLanguage.Fr => fr,
        AppLanguage.Es => es,
        _ => en
    };

    // --------------------- Window / Header ---------------------
    public static string WindowTitle => T("NordeTro - VM Installer", "NordeTro - Installateur de VM", "NordeTro - Instalador de VM");
    /// <summary>
    /// Expression-bodied members like this one call T on every access instead of caching the
    /// result. This costs little, because CurrentLanguage is fixed and the text is always the same.
    /// </summary>
    public static string HeaderSubtitle => T(
        "Installs VMware, creates and configures your virtual machine in one click.",
        "Installe VMware, crée et configure votre machine virtuelle en un clic.",
        "Instala VMware, crea y configura tu máquina virtual en un clic.");
    public static string StatusCheckingVmware => T("Checking VMware Workstation...", "Analyse de VMware Workstation...", "Analizando VMware Workstation...");
    /// <summary>
    /// The leading ↓, ↑ and ✓ glyphs in these status texts are the same in all three languages, so
    /// only the words around them change.
    /// </summary>
    public static string StatusVmwareNotInstalled => T(
        "↓ VMware Workstation not installed (automatic installation)",
        "↓ VMware Workstation non installé (installation automatique)",
        "↓ VMware Workstation no instalado (instalación automática)");
    /// <summary>
    /// For example, major 16, minor 2 and minVer "17.5" give "↑ VMware Workstation 16.2 detected
    /// (auto-update to 17.5)" in English. minVer is inserted exactly as the caller formatted it.
    /// </summary>
    public static string StatusVmwareUpgrade(int major, int minor, string minVer) => T(
        $"↑ VMware Workstation {major}.{minor} detected (auto-update to {minVer})",
        $"↑ VMware Workstation {major}.{minor} détecté (mise à jour vers {minVer} auto)",
        $"↑ VMware Workstation {major}.{minor} detectado (actualización automática a {minVer})");
    public static string StatusInstalledFallback => T("installed", "installé", "instalado");
    /// <summary>
    /// maxHw follows "HW" with no space, so 21 shows as "(HW21)". verLabel is inserted verbatim,
    /// right after the product name.
    /// </summary>
    public static string StatusVmwareReady(string verLabel, int maxHw) => T(
        $"✓ VMware Workstation {verLabel} ready (HW{maxHw})",
        $"✓ VMware Workstation {verLabel} prêt (HW{maxHw})",
        $"✓ VMware Workstation {verLabel} listo (HW{maxHw})");
    /// <summary>
    /// Same message as StatusCacheWithSize below, but without a size.
    /// </summary>
    public static string StatusCacheDefault => T(
        "✓ Installation file already cached (no download required)",
        "✓ Fichier d'installation déjà en cache (aucun téléchargement requis)",
        "✓ Archivo de instalación ya en caché (no requiere descarga)");
    /// <summary>
    /// size is inserted as given, so the caller's own formatting, for example a number followed by
    /// UnitGB, decides which units appear.
    /// </summary>
    public static string StatusCacheWithSize(string size) => T(
        $"✓ Installation file already cached ({size} - no download)",
        $"✓ Fichier d'installation déjà en cache ({size} - pas de téléchargement)",
        $"✓ Archivo de instalación ya en caché ({size} - sin descarga)");

    // --------------------- Configuration screen ---------------------
    public static string VmNameLabel => T("New VM name", "Nom de la nouvelle VM", "Nombre de la nueva VM");
    public static string DestFolderLabel => T("Virtual machines folder", "Dossier des machines virtuelles", "Carpeta de máquinas virtuales");
    public static string BrowseButton => T("Browse...", "Parcourir...", "Examinar...");
    /// <summary>
    /// The ~13 GB figure is literal text in each variant, written "Go" in French, and is not
    /// computed. If the file size changes, it must be edited in all three texts.
    /// </summary>
    public static string KeepInstallFileTitle => T(
        "Keep the VM installation file on my PC (~13 GB)",
        "Garder le fichier d'installation de la VM sur mon PC (~13 Go)",
        "Conservar el archivo de instalación de la VM en mi PC (~13 GB)");
    public static string KeepInstallFileSubtitle => T(
        "Handy if you plan to create more VMs later without downloading everything again.",
        "Pratique si vous comptez créer d'autres VM plus tard sans avoir à tout retélécharger.",
        "Útil si planeas crear más VMs después sin volver a descargar todo.");
    public static string OpenVmwareAfterLabel => T(
        "Automatically open the VM in VMware when finished",
        "Ouvrir automatiquement la VM dans VMware une fois terminée",
        "Abrir automáticamente la VM en VMware al terminar");
    public static string FolderPickerTitle => T("Choose virtual machines folder", "Choisir le dossier des machines virtuelles", "Elegir la carpeta de máquinas virtuales");
    public static string ValidationEmptyName => T("Please enter a name for the new VM.", "Veuillez saisir un nom pour la nouvelle VM.", "Por favor, introduce un nombre para la nueva VM.");
    /// <summary>
    /// The backslash and the double quote are escaped in the literals, so the user sees \ / : * ? "
    /// &lt; &gt; |. This is display text only and checks nothing by itself.
    /// </summary>
    public static string ValidationInvalidChars => T(
        "The name contains invalid characters (\\ / : * ? \" < > |).",
        "Le nom contient des caractères non autorisés (\\ / : * ? \" < > |).",
        "El nombre contiene caracteres no permitidos (\\ / : * ? \" < > |).");
    public static string ValidationEmptyDest => T("Please choose a destination folder.", "Veuillez choisir un dossier de destination.", "Por favor, elige una carpeta de destino.");
    /// <summary>
    /// name is wrapped in literal double quotes. For example, "VM1" gives: A VM named "VM1" already
    /// exists in this folder. Choose another name.
    /// </summary>
    public static string ValidationVmExists(string name) => T(
        $"A VM named \"{name}\" already exists in this folder. Choose another name.",
        $"Une VM nommée \"{name}\" existe déjà dans ce dossier. Choisissez un autre nom.",
        $"Ya existe una VM llamada \"{name}\" en esta carpeta. Elige otro nombre.");
    public static string InstallButton => T("Install VM", "Installer la VM", "Instalar VM");
    public static string RetryButton => T("Retry", "Réessayer", "Reintentar");
    public static string BackToConfigButton => T("Edit configuration", "Modifier la configuration", "Editar configuración");

    // --------------------- Install progress ---------------------
    public static string CancelButton => T("Cancel", "Annuler", "Cancelar");
    public static string CancelingButton => T("Canceling...", "Annulation...", "Cancelando...");
    public static string OpenVmButton => T("Open in VMware", "Ouvrir dans VMware", "Abrir en VMware");
    public static string OpenFolderButton => T("Open folder", "Ouvrir le dossier", "Abrir carpeta");
    public static string OpenLogButton => T("Open log", "Ouvrir le journal", "Abrir registro");
    public static string CreateAnotherButton => T("Create another VM", "Créer une autre VM", "Crear otra VM");
    public static string CloseConfirmTitle => T("Installation in progress", "Installation en cours", "Instalación en curso");
    public static string CloseConfirmBody => T(
        "An installation is in progress. Do you really want to cancel and close the application?",
        "Une installation est en cours. Voulez-vous vraiment annuler et fermer l'application ?",
        "Hay una instalación en curso. ¿Seguro que quieres cancelar y cerrar la aplicación?");

    // --------------------- InstallProgressView ---------------------
    public static string Preparing => T("Preparing...", "Préparation...", "Preparando...");
    /// <summary>
    /// The company name is literal and unlocalized in all three texts, as it is in the window title
    /// and the other manifest messages.
    /// </summary>
    public static string ManifestFetchingDetail => T(
        "Fetching installer configuration from NordeTro...",
        "Récupération de la configuration depuis NordeTro...",
        "Obteniendo la configuración del instalador desde NordeTro...");
    public static string ManifestFetchedLog => T("Official installer manifest verified.", "Manifeste officiel de l'installateur récupéré.", "Manifiesto oficial del instalador verificado.");
    public static string ManifestFetchError => T(
        "Unable to fetch the installer configuration from NordeTro. Check your internet connection and try again.",
        "Impossible de récupérer la configuration de l'installateur depuis NordeTro. Vérifiez votre connexion internet et réessayez.",
        "No se pudo obtener la configuración del instalador desde NordeTro. Comprueba tu conexión a internet e inténtalo de nuevo.");
    /// <summary>
    /// Returned as one literal without T. It holds only the step number and the product name, so
    /// the text is the same in every language.
    /// </summary>
    public static string Step1Label => "1. VMware Workstation";
    public static string Step2Label => T("2. Downloading VM image", "2. Téléchargement de l'image de la VM", "2. Descarga de la imagen de la VM");
    public static string Step3Label => T("3. Creating & configuring virtual machine", "3. Création et configuration de la machine virtuelle", "3. Creación y configuración de la máquina virtual");
    /// <summary>
    /// Each Initial variant puts an empty circle and two spaces in front of its step label. Because
    /// they are built on each access, Step2Initial and Step3Initial pick up the localized
    /// Step2Label and Step3Label.
    /// </summary>
    public static string Step1Initial => "○  " + Step1Label;
    public static string Step2Initial => "○  " + Step2Label;
    public static string Step3Initial => "○  " + Step3Label;
    /// <summary>
    /// The step titles number their steps as "1/3", "2/3" and "3/3". The total of three is literal
    /// text in each language, so adding a step means editing every title in all three variants.
    /// </summary>
    public static string Step1CheckingTitle => T("Step 1/3 - Checking VMware Workstation", "Étape 1/3 - Vérification de VMware Workstation", "Paso 1/3 - Verificando VMware Workstation");
    public static string Step1CheckingDetail => T("Checking your VMware installation...", "Vérification de votre installation VMware...", "Verificando tu instalación de VMware...");
    public static string Step1UpgradingTitle => T("Step 1/3 - Updating VMware Workstation", "Étape 1/3 - Mise à jour de VMware Workstation", "Paso 1/3 - Actualizando VMware Workstation");
    public static string Step1InstallingTitle => T("Step 1/3 - Installing VMware Workstation", "Étape 1/3 - Installation de VMware Workstation", "Paso 1/3 - Instalando VMware Workstation");
    public static string Step2Title => T("Step 2/3 - Downloading VM image", "Étape 2/3 - Téléchargement de l'image de la VM", "Paso 2/3 - Descargando imagen de la VM");
    public static string Step2ConnectingDetail => T("Connecting to server...", "Connexion au serveur...", "Conectando con el servidor...");
    public static string Step3Title => T("Step 3/3 - Creating & configuring virtual machine", "Étape 3/3 - Création et configuration de la machine virtuelle", "Paso 3/3 - Creando y configurando la máquina virtual");
    public static string Step3ExtractingInitDetail => T(
        "Decompressing and creating the virtual disk (this may take a few minutes)...",
        "Décompression et création du disque virtuel (cela peut prendre quelques minutes)...",
        "Descomprimiendo y creando el disco virtual (esto puede tardar unos minutos)...");
    /// <summary>
    /// The "0" format rounds pct to a whole number, so no decimal point appears. For example, 42.6
    /// gives "43%" in English and "43 %" in French and Spanish, which put a space before the sign.
    /// </summary>
    public static string Step3ExtractingDetail(double pct) => T(
        $"Extracting virtual machine... ({pct:0}%)",
        $"Extraction de la machine virtuelle... ({pct:0} %)",
        $"Extrayendo máquina virtual... ({pct:0} %)");
    public static string Step3FinalizingDetail => T(
        "Applying graphics settings and finalizing...",
        "Application des paramètres graphiques et finalisation...",
        "Aplicando ajustes gráficos y finalizando...");
    public static string LogInstallStart(string vmName) => T(
        $"Starting installation for VM \"{vmName}\"...",
        $"Démarrage de l'installation pour la VM \"{vmName}\"...",
        $"Iniciando instalación para la VM \"{vmName}\"...");
    /// <summary>
    /// targetDir is inserted unquoted, straight after "Folder", so a path that contains spaces runs
    /// into the surrounding words.
    /// </summary>
    public static string ErrorTargetDirExists(string targetDir) => T(
        $"Folder {targetDir} already exists.",
        $"Le dossier {targetDir} existe déjà.",
        $"La carpeta {targetDir} ya existe.");
    public static string ErrorOvfToolNotFound => T(
        "VMware Workstation appears to be installed, but ovftool.exe could not be found. Restart your PC and relaunch the application.",
        "VMware Workstation semble installé mais ovftool.exe est introuvable. Redémarrez le PC puis relancez l'application.",
        "VMware Workstation parece estar instalado, pero no se encontró ovftool.exe. Reinicia el PC y vuelve a abrir la aplicación.");
    /// <summary>
    /// rawVer is shown exactly as given, and maxHw follows "HW" with no space, as in
    /// StatusVmwareReady.
    /// </summary>
    public static string LogVmwareDetected(string rawVer, int maxHw) => T(
        $"VMware Workstation detected: {rawVer} (HW{maxHw})",
        $"VMware Workstation détecté : {rawVer} (HW{maxHw})",
        $"VMware Workstation detectado: {rawVer} (HW{maxHw})");
    public static string LogDeletingTempFile => T(
        "Deleting temporary installation file to free disk space...",
        "Suppression du fichier d'installation temporaire pour libérer l'espace disque...",
        "Eliminando el archivo de instalación temporal para liberar espacio en disco...");
    /// <summary>
    /// path is shown verbatim after the colon. French puts a space before the colon, following its
    /// typographic convention.
    /// </summary>
    public static string LogKeepingInstallFile(string path) => T(
        $"Installation file kept: {path}",
        $"Fichier d'installation conservé : {path}",
        $"Archivo de instalación conservado: {path}");
    public static string VmReadyTitle(string vmName) => T($"VM \"{vmName}\" is ready!", $"VM \"{vmName}\" prête !", $"¡VM \"{vmName}\" lista!");
    /// <summary>
    /// ProgressDoneKept and the next member, ProgressDoneDeleted, are a pair. They differ only in
    /// whether the installation file is described as kept or as deleted.
    /// </summary>
    public static string ProgressDoneKept => T(
        "Done! The installation file was kept for your future VMs.",
        "Terminé ! Le fichier d'installation a été conservé pour vos prochaines VM.",
        "¡Listo! El archivo de instalación se conservó para tus próximas VMs.");
    public static string ProgressDoneDeleted => T(
        "Done! The temporary installation file was deleted.",
        "Terminé ! Le fichier d'installation temporaire a été supprimé.",
        "¡Listo! El archivo de instalación temporal fue eliminado.");

    // --------------------- Result / CompletionView ---------------------
    public static string ResultRebootTitle(string vmName) => T(
        $"VM \"{vmName}\" created - Windows restart required",
        $"VM \"{vmName}\" créée - Redémarrage Windows requis",
        $"VM \"{vmName}\" creada - Se requiere reiniciar Windows");
    /// <summary>
    /// The text covers both a fresh install and an update ("installed/updated"), so the same
    /// message works for either VMware action.
    /// </summary>
    public static string ResultRebootBody => T(
        "VMware Workstation was just installed/updated. Restart your PC before starting the VM.",
        "VMware Workstation vient d'être installé/mis à jour. Redémarrez votre PC avant de démarrer la VM.",
        "VMware Workstation acaba de instalarse/actualizarse. Reinicia tu PC antes de iniciar la VM.");
    public static string ResultSuccessTitle(string vmName) => T(
        $"VM \"{vmName}\" installed and configured successfully!",
        $"VM \"{vmName}\" installée et configurée avec succès !",
        $"¡VM \"{vmName}\" instalada y configurada con éxito!");
    /// <summary>
    /// vmxPath appears unquoted after the localized "Location" label. French again puts a space
    /// before the colon.
    /// </summary>
    public static string ResultSuccessBody(string vmxPath) => T(
        $"Location: {vmxPath}",
        $"Emplacement : {vmxPath}",
        $"Ubicación: {vmxPath}");
    public static string LogOpeningVmware => T("Opening VM in VMware Workstation...", "Ouverture de la VM dans VMware Workstation...", "Abriendo la VM en VMware Workstation...");

    // --------------------- Cancel / Error ---------------------
    public static string LogCanceledByUser => T("Installation canceled by user.", "Installation annulée par l'utilisateur.", "Instalación cancelada por el usuario.");
    public static string CanceledTitle => T("Installation canceled", "Installation annulée", "Instalación cancelada");
    /// <summary>
    /// This sentence and the next two cancel messages take no parameters, so they read the same
    /// whichever step was running when the cancel happened.
    /// </summary>
    public static string CanceledDetail => T(
        "If a download was in progress, it will automatically resume where it left off.",
        "Si un téléchargement était en cours, il reprendra automatiquement là où il s'est arrêté.",
        "Si había una descarga en curso, se reanudará automáticamente donde se quedó.");
    public static string CanceledBannerTitle => T("Operation canceled", "Opération annulée", "Operación cancelada");
    public static string CanceledBannerBody => T("You can restart the installation at any time.", "Vous pouvez relancer l'installation à tout moment.", "Puedes reiniciar la instalación en cualquier momento.");
    /// <summary>
    /// English and Spanish share "[ERROR]", and only French differs. The brackets are part of the
    /// returned text, so callers add only a separator after it.
    /// </summary>
    public static string LogErrorPrefix => T("[ERROR]", "[ERREUR]", "[ERROR]");
    public static string ErrorOccurredTitle => T("An error occurred", "Une erreur est survenue", "Ha ocurrido un error");
    public static string ErrorBannerTitle => T("Error during installation", "Erreur pendant l'installation", "Error durante la instalación");

    // --------------------- Tokens used in localized sentences ---------------------
    public static string VmImageName => T("the VM image", "l'image de la VM", "la imagen de la VM");
    /// <summary>
    /// VmImageName above carries its article in each language ("the VM image", "l'image de la VM",
    /// "la imagen de la VM"), so the label-taking sentences below can insert it mid-sentence
    /// without adding one. This product name needs no article and stays the same, so
    /// DownloadChecking(VmwareWorkstationName) reads "Vérification de VMware Workstation..." in
    /// French.
    /// </summary>
    public static string VmwareWorkstationName => "VMware Workstation";

    // --------------------- DownloadService (tokenized sentences) ---------------------
    public static string DownloadChecking(string label) => T(
        $"Checking {label}...",
        $"Vérification de {label}...",
        $"Verificando {label}...");
    /// <summary>
    /// statusCode prints as a plain integer and url is inserted verbatim. For example, 404 gives
    /// "The server responded with HTTP 404 for " followed by the URL.
    /// </summary>
    public static string DownloadHttpError(int statusCode, string url) => T(
        $"The server responded with HTTP {statusCode} for {url}",
        $"Le serveur a répondu HTTP {statusCode} pour {url}",
        $"El servidor respondió HTTP {statusCode} para {url}");
    /// <summary>
    /// Same sentence as DownloadUnexpectedHtml further down, plus a hint in parentheses about the
    /// link being public and direct.
    /// </summary>
    public static string DownloadUnexpectedHtmlPublic(string label) => T(
        $"The server returned an HTML page instead of {label} (check that the link is public and direct).",
        $"Le serveur a renvoyé une page HTML au lieu de {label} (vérifiez que le lien est public et direct).",
        $"El servidor devolvió una página HTML en lugar de {label} (verifica que el enlace sea público y directo).");
    public static string DownloadAlreadyPresentLog(string path) => T(
        $"File already present and complete: {path}",
        $"Fichier déjà présent et complet : {path}",
        $"Archivo ya presente y completo: {path}");
    public static string DownloadAlreadyPresentStatus => T(
        "Already on PC (no download needed)",
        "Déjà présent sur le PC (aucun téléchargement nécessaire)",
        "Ya presente en el PC (no requiere descarga)");
    /// <summary>
    /// size is inserted as given, so its units come from the caller, for example a value paired
    /// with UnitMB.
    /// </summary>
    public static string DownloadResuming(string size) => T(
        $"Resuming download at {size}...",
        $"Reprise du téléchargement à {size}...",
        $"Reanudando descarga en {size}...");
    public static string DownloadStarting(string label, string size) => T(
        $"Downloading {label} ({size})...",
        $"Téléchargement de {label} ({size})...",
        $"Descargando {label} ({size})...");
    /// <summary>
    /// Starts with two spaces, a bullet and two spaces, so it can be appended to another status
    /// line. For example, eta "5 min" gives "  •  ~5 min remaining". French and Spanish share the
    /// word "restantes".
    /// </summary>
    public static string DownloadRemaining(string eta) => T(
        $"  •  ~{eta} remaining",
        $"  •  ~{eta} restantes",
        $"  •  ~{eta} restantes");
    public static string DownloadCompleted => T("Download completed", "Téléchargement terminé", "Descarga completada");
    /// <summary>
    /// The four-second wait is literal text in all three variants, not a parameter, so changing the
    /// retry delay means editing these strings too. For example, attempt 2 of 5 gives "Network
    /// interruption (attempt 2/5): " followed by the error text.
    /// </summary>
    public static string DownloadNetworkRetryLog(int attempt, int maxAttempts, string error) => T(
        $"Network interruption (attempt {attempt}/{maxAttempts}): {error}. Resuming in 4s...",
        $"Interruption réseau (tentative {attempt}/{maxAttempts}) : {error}. Reprise dans 4s...",
        $"Interrupción de red (intento {attempt}/{maxAttempts}): {error}. Reanudando en 4s...");
    /// <summary>
    /// For example, attempt 2 and maxAttempts 5 give "Reconnecting (2/5)...".
    /// </summary>
    public static string DownloadReconnecting(int attempt, int maxAttempts) => T(
        $"Reconnecting ({attempt}/{maxAttempts})...",
        $"Reconnexion en cours ({attempt}/{maxAttempts})...",
        $"Reconectando ({attempt}/{maxAttempts})...");
    public static string DownloadFileNotFound(string path) => T(
        $"Downloaded file not found: {path}",
        $"Fichier téléchargé introuvable : {path}",
        $"Archivo descargado no encontrado: {path}");
    public static string DownloadUnexpectedHtml(string label) => T(
        $"The server returned an HTML page instead of {label}.",
        $"Le serveur a renvoyé une page HTML au lieu de {label}.",
        $"El servidor devolvió una página HTML en lugar de {label}.");
    /// <summary>
    /// received and total are preformatted strings, so each carries its own units. The sentence
    /// tells the user that relaunching resumes the download.
    /// </summary>
    public static string DownloadIncomplete(string received, string total) => T(
        $"Incomplete download ({received} received out of {total}). Relaunch to resume automatically.",
        $"Téléchargement incomplet ({received} reçus sur {total}). Relancez pour reprendre automatiquement.",
        $"Descarga incompleta ({received} recibidos de {total}). Vuelve a iniciar para reanudar automáticamente.");
    public static string DownloadValidated(string path) => T(
        $"Download verified: {path}",
        $"Téléchargement validé : {path}",
        $"Descarga verificada: {path}");
    public static string DownloadVerifyingIntegrity => T(
        "Verifying file integrity (SHA-256)...",
        "Vérification de l'intégrité du fichier (SHA-256)...",
        "Verificando la integridad del archivo (SHA-256)...");
    /// <summary>
    /// label fills the middle of the sentence, which names SHA-256 explicitly and points the user
    /// to retry or contact support.
    /// </summary>
    public static string DownloadIntegrityError(string label) => T(
        $"The integrity check (SHA-256) failed for {label}. The file may be corrupted or modified. Please retry or contact support.",
        $"La vérification d'intégrité (SHA-256) a échoué pour {label}. Le fichier est peut-être corrompu ou modifié. Réessayez ou contactez le support.",
        $"La verificación de integridad (SHA-256) falló para {label}. El archivo puede estar dañado o modificado. Inténtalo de nuevo o contacta con el soporte.");
    public static string DownloadRestartingChangedLog => T(
        "The remote file changed since the previous download; restarting from scratch...",
        "Le fichier distant a changé depuis le téléchargement précédent ; reprise depuis le début...",
        "El archivo remoto cambió desde la descarga anterior; reiniciando desde cero...");
    /// <summary>
    /// French uses octet abbreviations (Go, Mo, Ko, o), while English and Spanish share the byte
    /// forms. Size strings built from these units therefore follow the UI language; a value paired
    /// with UnitGB reads "Go" in French.
    /// </summary>
    public static string UnitGB => T("GB", "Go", "GB");
    public static string UnitMB => T("MB", "Mo", "MB");
    public static string UnitKB => T("KB", "Ko", "KB");
    public static string UnitB => T("B", "o", "B");
    /// <summary>
    /// Rate units follow the same rule, so "Mo/s" and "Ko/s" appear in French.
    /// </summary>
    public static string UnitMBps => T("MB/s", "Mo/s", "MB/s");
    public static string UnitKBps => T("KB/s", "Ko/s", "KB/s");

    // --------------------- VmwareService ---------------------
    public static string VmwareRunningVmsError(int count) => T(
        $"Virtual machines are currently running ({count}). Shut down your VMs and relaunch the installer to update VMware Workstation.",
        $"Des machines virtuelles sont actuellement allumées ({count}). Éteignez vos VM puis relancez l'installation pour mettre à jour VMware Workstation.",
        $"Hay máquinas virtuales encendidas actualmente ({count}). Apaga tus VMs y vuelve a ejecutar la instalación para actualizar VMware Workstation.");
    /// <summary>
    /// Log and status forms of the same event. The status form leaves out "before update".
    /// </summary>
    public static string VmwareClosingLog => T("Closing VMware Workstation before update...", "Fermeture de VMware Workstation avant la mise à jour...", "Cerrando VMware Workstation antes de actualizar...");
    public static string VmwareClosingStatus => T("Closing VMware Workstation...", "Fermeture de VMware Workstation...", "Cerrando VMware Workstation...");
    /// <summary>
    /// These error texts take no parameters and end with an instruction to the user, such as
    /// closing VMware, retrying later or contacting support.
    /// </summary>
    public static string VmwareStillOpenError => T(
        "VMware Workstation is still open. Close it manually and relaunch the application.",
        "VMware Workstation est encore ouvert. Fermez-le manuellement puis relancez l'application.",
        "VMware Workstation sigue abierto. Ciérralo manualmente y vuelve a abrir la aplicación.");
    public static string VmwareInstaller404Error => T(
        "The VMware Workstation installer is temporarily unavailable. Please try again later or contact support.",
        "L'installeur VMware Workstation est momentanément indisponible. Réessayez plus tard ou contactez le support.",
        "El instalador de VMware Workstation no está disponible temporalmente. Inténtalo de nuevo más tarde o contacta con el soporte.");
    public static string VmwareInvalidExeError => T(
        "The downloaded file for VMware Workstation is not a valid Windows executable.",
        "Le fichier téléchargé pour VMware Workstation n'est pas un exécutable Windows valide.",
        "El archivo descargado para VMware Workstation no es un ejecutable de Windows válido.");
    /// <summary>
    /// The text says installation was blocked. Whatever decides the signature is invalid is not in
    /// this member.
    /// </summary>
    public static string VmwareInvalidSignatureError => T(
        "The VMware Workstation installer digital signature is invalid or untrusted. Installation has been blocked for your security.",
        "La signature numérique de l'installeur VMware Workstation est invalide ou non approuvée. L'installation a été bloquée par sécurité.",
        "La firma digital del instalador de VMware Workstation no es válida o no es de confianza. La instalación se ha bloqueado por seguridad.");
    /// <summary>
    /// Both versions print through Version.ToString(), so new Version(17, 5, 0) shows as "17.5.0".
    /// </summary>
    public static string VmwareSkipDowngradeLog(Version instVer, Version currentVer) => T(
        $"Installer ({instVer}) is not newer than installed version ({currentVer}) -> update skipped.",
        $"L'installeur ({instVer}) n'est pas plus récent que la version installée ({currentVer}) -> mise à jour ignorée.",
        $"El instalador ({instVer}) no es más reciente que la versión instalada ({currentVer}) -> actualización omitida.");
    /// <summary>
    /// These labels are feminine nouns in French and Spanish ("Mise à jour", "Installation",
    /// "Actualización", "Instalación"). That matches the feminine "terminée" and "completada" in
    /// the action sentences below that take an actionLabel.
    /// </summary>
    public static string VmwareActionUpgrade => T("VMware Workstation update", "Mise à jour de VMware Workstation", "Actualización de VMware Workstation");
    public static string VmwareActionInstall => T("VMware Workstation installation", "Installation de VMware Workstation", "Instalación de VMware Workstation");
    /// <summary>
    /// actionLabel opens the sentence in every language. The French text quotes the button name
    /// with guillemets, while English and Spanish use single quotes.
    /// </summary>
    public static string VmwareInstallingStatus(string actionLabel) => T(
        $"{actionLabel} in progress... Follow the VMware Workstation wizard to accept the license (choose 'Restart later' if prompted so the VM setup can finish).",
        $"{actionLabel} en cours... Suivez l'assistant VMware Workstation pour accepter la licence (choisissez « Redémarrer plus tard » si proposé afin de terminer la création de la VM).",
        $"{actionLabel} en curso... Sigue el asistente de VMware Workstation para aceptar la licencia (elige 'Reiniciar más tarde' si se solicita para completar la creación de la VM).");
    /// <summary>
    /// actionLabel is followed by a parenthetical saying the wizard is interactive and that UAC
    /// elevation is required.
    /// </summary>
    public static string VmwareInstallingLog(string actionLabel) => T(
        $"{actionLabel} (interactive wizard, UAC required)...",
        $"{actionLabel} (assistant interactif, UAC requis)...",
        $"{actionLabel} (asistente interactivo, requiere UAC)...");
    public static string VmwareUacDeniedError => T("Administrator elevation denied by user.", "Élévation administrateur refusée par l'utilisateur.", "Elevación de administrador rechazada por el usuario.");
    public static string VmwareWizardCanceledError => T(
        "VMware Workstation installation was canceled by user.",
        "L'installation de VMware Workstation a été annulée par l'utilisateur.",
        "La instalación de VMware Workstation fue cancelada por el usuario.");
    public static string VmwareStartFailedError => T(
        "Unable to start the VMware Workstation installer.",
        "Impossible de démarrer l'installeur VMware Workstation.",
        "No se pudo iniciar el instalador de VMware Workstation.");
    /// <summary>
    /// actionLabel starts the sentence, so the VmwareActionUpgrade label gives "VMware Workstation
    /// update completed successfully." In French and Spanish the participle is feminine, matching
    /// those action labels.
    /// </summary>
    public static string VmwareActionSuccessLog(string actionLabel) => T(
        $"{actionLabel} completed successfully.",
        $"{actionLabel} terminée avec succès.",
        $"{actionLabel} completada con éxito.");
    /// <summary>
    /// Same sentence pattern as VmwareActionSuccessLog, with a note recommending a Windows restart
    /// before the VM is started.
    /// </summary>
    public static string VmwareActionRebootLog(string actionLabel) => T(
        $"{actionLabel} completed (Windows restart recommended before starting the VM).",
        $"{actionLabel} terminée (redémarrage Windows recommandé avant de démarrer la VM).",
        $"{actionLabel} completada (se recomienda reiniciar Windows antes de iniciar la VM).");
    /// <summary>
    /// exitCode prints as a signed integer, so -1 gives "exit code: -1.". actionLabel sits inside
    /// the parentheses right after "Failed".
    /// </summary>
    public static string VmwareActionFailedError(string actionLabel, int exitCode) => T(
        $"Failed ({actionLabel}) - exit code: {exitCode}.",
        $"Échec ({actionLabel}) - code de sortie : {exitCode}.",
        $"Error ({actionLabel}) - código de salida: {exitCode}.");

    // --------------------- Ovf/Vmx services ---------------------
    public static string OvfToolStartingLog(string vmxPath) => T(
        $"Starting ovftool to {vmxPath}",
        $"Lancement d'ovftool vers {vmxPath}",
        $"Iniciando ovftool hacia {vmxPath}");
    /// <summary>
    /// detail is appended directly after the closing parenthesis with no separator, so the caller
    /// supplies any leading space or punctuation. An empty detail with code 1 gives "Failed to
    /// create VM (ovftool code 1).".
    /// </summary>
    public static string OvfToolFailedError(int exitCode, string detail) => T(
        $"Failed to create VM (ovftool code {exitCode}){detail}.",
        $"Échec de la création de la VM (ovftool code {exitCode}){detail}.",
        $"Error al crear la VM (código ovftool {exitCode}){detail}.");
    /// <summary>
    /// targetDir is the folder that was searched, shown verbatim with no quotes.
    /// </summary>
    public static string OvfToolNoVmxFoundError(string targetDir) => T(
        $"No .vmx file found in {targetDir} after import.",
        $"Aucun fichier .vmx trouvé dans {targetDir} après l'importation.",
        $"No se encontró ningún archivo .vmx en {targetDir} después de la importación.");
    /// <summary>
    /// For example, detectedHw 21 and maxHw 19 give "Hardware compatibility fix: HW21 -&gt; HW19".
    /// </summary>
    public static string VmxHardwareFixLog(int detectedHw, int maxHw) => T(
        $"Hardware compatibility fix: HW{detectedHw} -> HW{maxHw}",
        $"Correction compatibilité matérielle : HW{detectedHw} -> HW{maxHw}",
        $"Corrección de compatibilidad de hardware: HW{detectedHw} -> HW{maxHw}");
}
