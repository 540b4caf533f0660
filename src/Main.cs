/*
 * Holds the plug-in's entry and exit points, its settings and texts, and the static state that its
 * injury and EMS logic shares. Initialize reads the INI file, writing a default one on first run,
 * and fills every message field for English or French. It then records which backup plug-ins are
 * loaded and subscribes to the duty-state event. Panic backup goes through reflection, so neither
 * backup assembly is needed at build time. Finally aborts any running fibers, cleans up EMS
 * entities and undoes the player changes; DrawText draws one HUD string with game natives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;

namespace CustomInjuredMod
{
    public partial class Main : Plugin
    {
        /// <summary>
        /// Model name of the medical bag prop; the six bag constants below hold its attach offset
        /// and rotation.
        /// </summary>
        private const string emsBagModelName = "xm_prop_x17_bag_med_01a";

        private const float bagOffX = 0.45f; // Position du sac sur l'avant bras position x
        private const float bagOffY = 0f; // Position du sac sur l'avant bras position y
        private const float bagOffZ = 0f; // Position du sac sur l'avant bras position z

        private const float bagRotX = 90f; // Rotation du sac 
        private const float bagRotY = 180f; // Rotation du sac 
        private const float bagRotZ = 90f; // Rotation du sac 
        

        /// <summary>
        /// Offset and rotation of a revived patient on the gurney (p), then of the gurney on the
        /// medic who carries it (s).
        /// </summary>
        private const float pOffX = 0f; // Position ambulancier 1, si le premier face à l'offi. Position x
        private const float pOffY = 0f; // Position ambulancier 1, si le premier face à l'offi. Position y
        private const float pOffZ = 2.1f; // Position ambulancier 1, si le premier face à l'offi. Position z

        private const float pRotX = 0f; // Rotation ambulancier 1
        private const float pRotY = 0f; // Rotation ambulancier 1
        private const float pRotZ = 90f; // Rotation ambulancier 1


        private const float sOffX = 0f; // Position ambulancier 2, si le premier face à l'offi. Position x
        private const float sOffY = 1.4f; // Position ambulancier 2, si le premier face à l'offi. Position y
        private const float sOffZ = -1f; // Position ambulancier 2, si le premier face à l'offi. Position z


        private const float sRotX = 0f; // Rotation ambulancier 2
        private const float sRotY = 0f; // Rotation ambulancier 2
        private const float sRotZ = -90f; // Rotation ambulancier 2

        /// <summary>
        /// Null until LoadSettings runs; it then holds five texts in the chosen language, and both
        /// languages list them with the same senders in the same order.
        /// </summary>
        private static string[] supportMessages;

        // Settings, read from the INI file by LoadSettings.
        private static int healthThreshold, criticalHealthThreshold, daysInHospital, npcSurvivalRate, acceptDieCooldown;
        /// <summary>
        /// Defaults match the default INI, so a key missing from an older file gives the same
        /// behaviour as a fresh install.
        /// </summary>
        private static bool enableCriticalPhase, enablePanicButton, enableVisualEffects, enableBlurEffect, enableHospitalOutfit;
        /// <summary>
        /// Always a valid key after LoadSettings, because a value that does not parse falls back to
        /// E or X.
        /// </summary>
        private static Keys transportKey, acceptDieKey;

        // Texts of the chosen language; the title is the plug-in's name in both.
        private static string msgStartupTitle = "CustomInjuredState";
        /// <summary>
        /// Null until LoadSettings picks a language, so nothing may display them before Initialize
        /// has run.
        /// </summary>
        private static string msgStartupSubtitle, msgStartupText, msgIntegrationUB, msgIntegrationPR, msgIntegrationNone;
        private static string msgDaysLater, msgHealed, msgNewSMS;
        private static string msgCPR1, msgCPR2, msgCPR3, msgCPR4, msgCPR5, msgCPR6;
        private static string msgPatientSaved, msgPatientDeceased, msgReportTitle, msgReportSubtitle;
        private static string msgTotalPatients, msgSavedPatients, msgDeceasedPatients;
        private static string msgPanicButton, msgBleedingOut, msgWaitingRescue;
        private static string msgStatus, msgCriticalInjury, msgAcceptDie, msgCallEmergency;

        // State of the player's injury and of the EMS call; times are game times in milliseconds.
        private static bool isUBInstalled, isPRInstalled;
        /// <summary>
        /// Static and shared between the fibers and the event handler, so every exit path has to
        /// reset them together.
        /// </summary>
        private static bool isInjured, isInCriticalPhase, isRecoveringOnSite, ambulanceCalled, panicButtonTriggered;
        /// <summary>
        /// Unsigned, matching the game timer; elapsed time is found by subtracting a stored time
        /// from the current one.
        /// </summary>
        private static uint injuredTime, ambulanceCallTime, leaveVehicleTime, nextHeartbeatTime;
        /// <summary>
        /// Running counts, kept for the life of the plug-in, for the report texts whose labels come
        /// from msgTotalPatients and the two after it.
        /// </summary>
        private static int totalPatients, savedPatients, deceasedPatients;
        /// <summary>
        /// Readonly reference: the list may be filled or cleared but never replaced, so every user
        /// shares one instance.
        /// </summary>
        private static readonly List<Ped> treatedPeds = new List<Ped>();
        /// <summary>
        /// A single generator shared by all callers, which avoids repeated instances created close
        /// together giving the same sequence.
        /// </summary>
        private static readonly Random rnd = new Random();
        /// <summary>
        /// Null until a fiber is started; Finally tests both null and IsAlive before calling Abort.
        /// </summary>
        private static GameFiber processLoopFiber, emsAftermathFiber;

        // ------------------------------------------------------------------
        // HOOKS & INITIALIZATION
        // ------------------------------------------------------------------
        public override void Initialize()
        {
            // Runs first so that thresholds, keys and texts are all set before the duty handler
            // can fire.
            LoadSettings();

            // Checked once at load and cached; TriggerDynamicPanicButton reads these flags rather
            // than searching the assemblies again.
            isUBInstalled = IsPluginLoaded("UltimateBackup");
            isPRInstalled = IsPluginLoaded("PolicingRedefined");

            Functions.OnOnDutyStateChanged += OnOnDutyStateChangedHandler;
        }

        public override void Finally()
        {
            // Fibers are stopped before cleanup so that none of them keeps changing the player or
            // the EMS peds while they are reset.
            if (processLoopFiber != null && processLoopFiber.IsAlive) processLoopFiber.Abort();
            if (emsAftermathFiber != null && emsAftermathFiber.IsAlive) emsAftermathFiber.Abort();
            
            CleanUpEMS();

            // A Rage entity reference converts to false when the ped no longer exists, which
            // guards the calls below at unload.
            if (Game.LocalPlayer.Character)
            {
                // Each line undoes one change the injury state can leave behind, so a reload does
                // not leave the player invincible, ignored by everyone or stuck with an altered
                // gait.
                Game.LocalPlayer.Character.IsInvincible = false;
                NativeFunction.Natives.SET_EVERYONE_IGNORE_PLAYER(Game.LocalPlayer, false);
                NativeFunction.Natives.SET_POLICE_IGNORE_PLAYER(Game.LocalPlayer, false);
                NativeFunction.Natives.RESET_PED_MOVEMENT_CLIPSET(Game.LocalPlayer.Character, 0f);
            }
            
            // Runs whether or not blur was started; a one-second fade-out has nothing to remove
            // when no blur is active.
            NativeFunction.Natives.TRIGGER_SCREENBLUR_FADE_OUT(1000f);
        }

        /// <summary>
        /// Whether an LSPDFR plug-in assembly of that name is loaded.
        /// </summary>
        private static bool IsPluginLoaded(string name)
        {
            // Compares the simple assembly name exactly and with case, so a renamed DLL counts as
            // absent.
            return Functions.GetAllUserPlugins().Any(a => a.GetName().Name == name);
        }

        /// <summary>
        /// Asks Ultimate Backup for panic backup, else Policing Redefined. Both are reached through
        /// their loaded assembly, so the plugin still runs where either DLL is absent; with
        /// neither, nothing is asked and the HUD keeps the bleeding-out text.
        /// </summary>
        private static void TriggerDynamicPanicButton()
        {
            // The UB call gets one argument, true; the PR method is called with no arguments. The
            // enablePanicButton setting is not read here.
            if (isUBInstalled) CallPluginApi("UltimateBackup", "UltimateBackup.API.Functions", "callPanicButtonBackup", true);
            else if (isPRInstalled) CallPluginApi("PolicingRedefined", "PolicingRedefined.API.BackupDispatchAPI", "RequestPanicBackup");
            else return;
            // Set only after a call returned; if Invoke throws, the flag stays false.
            panicButtonTriggered = true;
        }

        /// <summary>
        /// Calls a static method of a loaded LSPDFR plug-in's API through reflection.
        /// </summary>
        private static void CallPluginApi(string assemblyName, string typeName, string methodName, params object[] args)
        {
            // First throws when no assembly matches, so this is only reached through a flag set by
            // IsPluginLoaded.
            Assembly plugin = Functions.GetAllUserPlugins().First(a => a.GetName().Name == assemblyName);
            // GetType with true throws when the type is missing. GetMethod returns null for a
            // missing name and throws for overloads. Invoke with a null target works only for a
            // static method.
            plugin.GetType(typeName, true).GetMethod(methodName).Invoke(null, args);
        }

        // ------------------------------------------------------------------
        // SETTINGS & LANGUAGE
        // ------------------------------------------------------------------
        private static void LoadSettings()
        {
            // A relative path, so it is resolved against the process working directory.
            string iniPath = "Plugins/CustomInjuredState.ini";
            
            // A default file is written only when none exists; an existing file is never
            // rewritten, so keys added later rely on the defaults passed to each Read call.
            if (!File.Exists(iniPath))
            {
                string defaultIni = 
@"[Settings]
; EN: Mod language (EN or FR) / FR: Langue du mod (EN ou FR)
Language=EN

; EN: Health threshold to trigger an injury / FR: Santé en dessous de laquelle vous êtes blessé
HealthThreshold=115

; EN: Enable critical phase (limping before falling) / FR: Activer la phase critique (boitement avant de tomber)
EnableCriticalPhase=True

; EN: Health threshold for the critical phase / FR: Santé pour déclencher la phase critique
CriticalHealthThreshold=150

; EN: Time spent in hospital (in days) / FR: Temps passé à l'hôpital (en jours)
DaysInHospital=3

; EN: Enable auto backup call / FR: Activer l'appel de renforts auto
PanicButtonEnabled=True

; EN: Enable visual injury effects (Red screen) / FR: Activer l'effet visuel rouge
EnableVisualEffects=True

; EN: Enable screen blur on injury / FR: Activer le flou d'écran lors de la blessure
EnableBlurEffect=True

; EN: Wake up in hospital outfit / FR: Vous réveiller avec une tenue d'hôpital
EnableHospitalOutfit=True

; EN: Key to call EMS / FR: Touche pour appeler l'ambulance
TransportKey=E

; EN: Key to accept transport to the hospital / FR: Touche pour accepter le transport vers l'hôpital
AcceptDieKey=X

; EN: Cooldown in seconds before accepting transport to the hospital / FR: Temps d'attente en secondes avant de pouvoir être transporté à l'hôpital
AcceptRespawnCooldown=120

; EN: Civilian survival rate (0 to 100%) / FR: Taux de survie des civils (0 à 100 %)
NPCSurvivalRate=40
";
                File.WriteAllText(iniPath, defaultIni);
            }

            var config = new InitializationFile(iniPath);
            // Health thresholds are compared against the game's ped health scale; here 115
            // triggers the injury and 150 the earlier critical phase.
            healthThreshold = config.ReadInt32("Settings", "HealthThreshold", 115);
            enableCriticalPhase = config.ReadBoolean("Settings", "EnableCriticalPhase", true);
            criticalHealthThreshold = config.ReadInt32("Settings", "CriticalHealthThreshold", 150);
            daysInHospital = config.ReadInt32("Settings", "DaysInHospital", 3);
            enablePanicButton = config.ReadBoolean("Settings", "PanicButtonEnabled", true);
            enableVisualEffects = config.ReadBoolean("Settings", "EnableVisualEffects", true);
            enableBlurEffect = config.ReadBoolean("Settings", "EnableBlurEffect", true);
            enableHospitalOutfit = config.ReadBoolean("Settings", "EnableHospitalOutfit", true);
            npcSurvivalRate = config.ReadInt32("Settings", "NPCSurvivalRate", 40);
            // The INI key AcceptRespawnCooldown fills acceptDieCooldown; the default file gives
            // the value in seconds.
            acceptDieCooldown = config.ReadInt32("Settings", "AcceptRespawnCooldown", 120); // Lire la valeur depuis le config

            string tKeyStr = config.ReadString("Settings", "TransportKey", "E");
            // Parsing ignores case, so "e" gives Keys.E, while an unknown name such as "Foo" falls
            // back to E.
            if (!Enum.TryParse(tKeyStr, true, out transportKey)) transportKey = Keys.E;

            string dKeyStr = config.ReadString("Settings", "AcceptDieKey", "X");
            if (!Enum.TryParse(dKeyStr, true, out acceptDieKey)) acceptDieKey = Keys.X;

            // Upper-cased so "fr" also matches; any value other than FR, including an empty one,
            // selects English.
            string lang = config.ReadString("Settings", "Language", "EN").ToUpper();
            
            if (lang == "FR")
            {
                // Tilde codes are game text colour tags: ~g~ green, ~w~ white, ~o~ orange, ~r~
                // red, ~y~ yellow, ~b~ blue, and ~n~ a line break.
                msgStartupSubtitle = "~g~v2.1 ~w~par ~o~Fenrevex";
                msgStartupText = "CustomInjuredState activé avec succès !";
                msgIntegrationUB = "~g~Intégration : Ultimate Backup activé avec succès";
                msgIntegrationPR = "~g~Intégration : Policing Redefined activé avec succès";
                msgIntegrationNone = "~r~Erreur : Aucun mod de secours (UB/PR) détecté. Panic Button inactif.";
                // {0} is a format placeholder for the day count; with DaysInHospital=3 it reads "3
                // jours plus tard...".
                msgDaysLater = "{0} jours plus tard...";
                msgHealed = "Vous avez été soigné.";
                msgNewSMS = "~y~Nouveau SMS Reçu~w~";
                
                msgCPR1 = "~b~Ambulancier 1 : ~w~Officier à terre ! Pas de pouls, je commence le massage cardiaque !";
                msgCPR2 = "~b~Ambulancier 2 : ~w~Je prépare le ballon et l'oxygène. Les voies respiratoires sont libres.";
                msgCPR3 = "~b~Ambulancier 1 : ~w~On charge le défibrillateur ! Écartez-vous... CHOC ENVOYÉ !";
                msgCPR4 = "~b~Ambulancier 2 : ~w~Toujours rien... J'injecte 1mg d'épinéphrine. Continue le massage !";
                msgCPR5 = "~b~Ambulancier 1 : ~w~Allez l'agent, restez avec nous ! Ne lâchez pas !";
                msgCPR6 = "~b~Ambulancier 2 : ~w~Attends... J'ai un pouls ! Le rythme cardiaque revient, on l'a sauvé !";

                // Each key is set in both branches, so no text stays null whichever language is
                // chosen.
                msgPatientSaved = "Patient stabilisé.~n~~w~Préparation pour le transport.";
                msgPatientDeceased = "Le patient n'a pas survécu.~n~~w~Officier, veuillez demander un coroner ici.";
                msgReportTitle = "RAPPORT EMS";
                msgReportSubtitle = "~y~Intervention terminée";
                msgTotalPatients = "Total de patients :";
                msgSavedPatients = "Patients sauvés :";
                msgDeceasedPatients = "Patients décédés :";

                msgPanicButton = "BOUTON PANIQUE ACTIVÉ";
                msgBleedingOut = "HÉMORRAGIE CRITIQUE";
                msgWaitingRescue = "EN ATTENTE DES SECOURS...";

                msgStatus = "STATUT";
                msgCriticalInjury = "BLESSURE CRITIQUE";
                msgAcceptDie = "TRANSPORT HÔPITAL";
                msgCallEmergency = "APPELER LES SECOURS";

                // Rebuilt on every call, so a later LoadSettings replaces the array rather than
                // adding to it.
                supportMessages = new[] { 
                    "Capitaine : Prenez le temps qu'il faut pour récupérer, officier.", 
                    "Alerte LSPD : La médaille de la bravoure vous sera remise pour votre service.", 
                    "Dispatch : Heureux que vous alliez bien. On a besoin de vous sur le terrain.", 
                    "Bureau du Chef : Vos frais médicaux sont entièrement pris en charge.", 
                    "Collègue : Repose-toi bien ! Je prends tes patrouilles en attendant ton retour." 
                };
            }
            else
            {
                msgStartupSubtitle = "~g~v2.1 ~w~by ~o~Fenrevex";
                msgStartupText = "CustomInjuredState loaded successfully!";
                msgIntegrationUB = "~g~Integration: Ultimate Backup loaded successfully";
                msgIntegrationPR = "~g~Integration: Policing Redefined loaded successfully";
                msgIntegrationNone = "~r~Error: No backup mod (UB/PR) detected. Panic Button inactive.";
                // {0} takes the day count, so DaysInHospital=3 gives "3 days later...".
                msgDaysLater = "{0} days later...";
                msgHealed = "You have been treated.";
                msgNewSMS = "~y~New SMS Received~w~";
                
                msgCPR1 = "~b~Paramedic 1: ~w~Officer down! No pulse, starting chest compressions now!";
                msgCPR2 = "~b~Paramedic 2: ~w~Setting up the bag valve mask. Airway is clear.";
                msgCPR3 = "~b~Paramedic 1: ~w~Charging AED! Stand clear... SHOCK DELIVERED!";
                msgCPR4 = "~b~Paramedic 2: ~w~Still no pulse... Pushing 1mg of Epi. Keep compressing!";
                msgCPR5 = "~b~Paramedic 1: ~w~Come on officer, stay with us! Don't give up!";
                msgCPR6 = "~b~Paramedic 2: ~w~Wait... I've got a pulse! Heart rate is stabilizing, we got him back!";

                msgPatientSaved = "Patient stabilized.~n~~w~Preparing for transport.";
                msgPatientDeceased = "Patient did not survive.~n~~w~Officer, please request the Coroner here.";
                msgReportTitle = "EMS INCIDENT REPORT";
                msgReportSubtitle = "~y~Intervention Complete";
                msgTotalPatients = "Total patients:";
                msgSavedPatients = "Saved patients:";
                msgDeceasedPatients = "Deceased patients:";

                msgPanicButton = "PANIC BUTTON ACTIVATED";
                msgBleedingOut = "CRITICAL HEMORRHAGE";
                msgWaitingRescue = "WAITING FOR RESCUE...";

                msgStatus = "STATUS";
                msgCriticalInjury = "CRITICAL INJURY";
                msgAcceptDie = "HOSPITAL TRANSPORT";
                msgCallEmergency = "CALL EMERGENCY";

                supportMessages = new[] { 
                    "Captain: Take all the time you need to recover, officer.", 
                    "LSPD Alert: You will be awarded the Medal of Valor for your service.", 
                    "Dispatch: Glad you're okay. We need you out here.", 
                    "Chief's Office: Your medical bills are fully covered by the department.", 
                    "Partner: Hey, rest up! I'm taking your shifts until you're back." 
                };
            }
        }

        /// <summary>
        /// Game text natives draw for a single frame, so this must be called on every tick for as
        /// long as the text should stay on screen.
        /// </summary>
        private static void DrawText(string text, float x, float y, float scale, int font, int r, int g, int b, int a, bool center)
        {
            // Font, scale, colour and centring apply only to the next text command, so they must
            // come before BEGIN_TEXT_COMMAND_DISPLAY_TEXT.
            NativeFunction.Natives.SET_TEXT_FONT(font);
            // The same value is passed for both axes, so text keeps its proportions; a scale of
            // 0.5 draws at half size.
            NativeFunction.Natives.SET_TEXT_SCALE(scale, scale);
            NativeFunction.Natives.SET_TEXT_COLOUR(r, g, b, a);
            // Centring is set only when asked for; the style is reset after each draw, so it does
            // not carry over to the next call.
            if (center) NativeFunction.Natives.SET_TEXT_CENTRE(true);
            // "STRING" is the plain-text entry, which lets the following substring supply the
            // whole text, including tilde colour codes.
            NativeFunction.Natives.BEGIN_TEXT_COMMAND_DISPLAY_TEXT("STRING");
            NativeFunction.Natives.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME(text);
            // x and y are fractions of the screen from 0 to 1; with centring on, x marks the
            // middle of the text.
            NativeFunction.Natives.END_TEXT_COMMAND_DISPLAY_TEXT(x, y);
        }
    }
}
