// Home Manager IP - core logic, no Crestron or UI dependencies.
using System;
using System.Globalization;

namespace EvvoNia.HomeManager.Core
{
    /// <summary>
    /// One immutable text table serves both languages. Each instance holds only the language flag,
    /// and the private constructor makes the Portuguese and English fields the only two instances.
    /// Callers share them and pick one through For.
    /// </summary>
    public sealed class Strings
    {
        /// <summary>
        /// The type initializer sets these static readonly fields once, before any member runs, so
        /// both instances exist by the time For returns one.
        /// </summary>
        public static readonly Strings Portuguese = new Strings(true);
        public static readonly Strings English = new Strings(false);

        /// <summary>
        /// These are the ids of the UI labels, each with a matching case in Label in the same
        /// order. A new id needs both an entry here and a case there; otherwise Label just returns
        /// the raw id text.
        /// </summary>
        public static readonly string[] LabelIds =
        {
            "lblPlatformTitle", "lblStatus", "lblModules", "lblSearch", "lblLicense", "lblCheckLicense",
            "lblLevel", "lblInputs", "lblOutputsInit", "lblAnalog", "lblTempOffset", "lblActions",
            "lblDefaultIo", "lblApply", "lblClearMemory", "lblClear", "lblResend", "lblSend", "lblReplace",
            "lblReboot", "lblRemove", "lblRemoveRelease", "lblModule", "lblBlinds", "lblAddBlind", "lblAdd",
            "lblPosition", "lblOpen", "lblStop", "lblClose", "lblSetup", "lblRfModel", "lblRfCode",
            "lblTravel", "lblPairMotor", "lblPair", "lblNewCode", "lblGenerate", "lblLearnOpen",
            "lblLearnClose", "lblLearnStop", "lblLearn", "lblRemoveBlind", "lblZbNetwork", "lblZbRole",
            "lblNetA", "lblNetB", "lblNetC", "lblNetD", "lblRejoin", "lblOutputs", "lblRelayBlinds",
            "lblZigbee", "lblDailyCheck"
        };

        /// <summary>
        /// True selects the first argument of every T call and the Portuguese branches in
        /// Rejoining, PressRemote and Learned. It is also passed to HmZigbee.NetworkName for
        /// network names.
        /// </summary>
        private readonly bool _pt;

        private Strings(bool portuguese)
        {
            _pt = portuguese;
        }

        public bool IsPortuguese
        {
            get { return _pt; }
        }

        /// <summary>
        /// Any text starting with "en" in any letter case gives English, so "en", "EN-us" and
        /// "english" all match. Null, empty and every other value, such as "pt-BR" or "fr", fall
        /// back to Portuguese.
        /// </summary>
        public static Strings For(string language)
        {
            return language != null && language.StartsWith("en", StringComparison.OrdinalIgnoreCase)
                ? English
                : Portuguese;
        }

        /// <summary>
        /// Localized text goes through this choice, so both translations sit side by side at each
        /// call site and the unused one is dropped.
        /// </summary>
        private string T(string portuguese, string english)
        {
            return _pt ? portuguese : english;
        }

        /// <summary>
        /// Numbers are formatted with the invariant culture, so the digits in labels don't depend
        /// on the controller's current culture.
        /// </summary>
        private static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the display text for a label id, and unlisted ids come back unchanged through
        /// default, so an unknown label shows as its id rather than blank. The platform title,
        /// "Status" and "Zigbee" are the same in both languages and skip T.
        /// </summary>
        public string Label(string id)
        {
            switch (id)
            {
                case "lblPlatformTitle": return "Home Manager IP";
                case "lblStatus": return "Status";
                case "lblModules": return T("Módulos", "Modules");
                case "lblSearch": return T("Procurar", "Search");
                case "lblLicense": return T("Licença", "License");
                case "lblCheckLicense": return T("Verificar", "Check");
                case "lblLevel": return T("Nível", "Level");
                case "lblInputs": return T("Tipo das entradas", "Input types");
                case "lblOutputsInit": return T("Estado inicial das saídas", "Output power-up state");
                case "lblAnalog": return T("Entrada analógica", "Analog input");
                case "lblTempOffset": return T("Ajuste da temperatura", "Temperature offset");
                case "lblActions": return T("Ações do módulo", "Module actions");
                case "lblDefaultIo": return T("Entradas acionam saídas (offline)", "Inputs toggle outputs (offline)");
                case "lblApply": return T("Gravar", "Write");
                case "lblClearMemory": return T("Apagar ações das entradas", "Erase input actions");
                case "lblClear": return T("Apagar", "Erase");
                case "lblResend": return T("Regravar configuração", "Rewrite configuration");
                case "lblSend": return T("Enviar", "Send");
                case "lblReplace": return T("Trocar módulo", "Replace module");
                case "lblReboot": return T("Reiniciar", "Reboot");
                case "lblRemove": return T("Excluir módulo", "Remove module");
                case "lblRemoveRelease": return T("Excluir e liberar Zigbee", "Remove and release Zigbee");
                case "lblModule": return T("Módulo", "Module");
                case "lblBlinds": return T("Cortinas RF", "RF curtains");
                case "lblAddBlind": return T("Nova cortina RF", "New RF curtain");
                case "lblAdd": return T("Adicionar", "Add");
                case "lblPosition": return T("Posição", "Position");
                case "lblOpen": return T("Abrir", "Open");
                case "lblStop": return T("Parar", "Stop");
                case "lblClose": return T("Fechar", "Close");
                case "lblSetup": return T("Configuração RF", "RF setup");
                case "lblRfModel": return T("Modelo do motor", "Motor model");
                case "lblRfCode": return T("Código RF", "RF code");
                case "lblTravel": return T("Tempo de percurso", "Travel time");
                case "lblPairMotor": return T("Parear o motor", "Pair the motor");
                case "lblPair": return T("Parear", "Pair");
                case "lblNewCode": return T("Novo código RF", "New RF code");
                case "lblGenerate": return T("Gerar", "Generate");
                case "lblLearnOpen": return T("Aprender abrir", "Learn open");
                case "lblLearnClose": return T("Aprender fechar", "Learn close");
                case "lblLearnStop": return T("Aprender parar", "Learn stop");
                case "lblLearn": return T("Aprender", "Learn");
                case "lblRemoveBlind": return T("Excluir cortina", "Remove curtain");
                case "lblZbNetwork": return T("Rede Zigbee", "Zigbee network");
                case "lblZbRole": return T("Papel na rede Zigbee", "Zigbee role");
                // The four network labels pass the letter key and language flag to
                // HmZigbee.NetworkName. Their wording then matches the names used in Rejoining,
                // NoCoordinator and NoMembers.
                case "lblNetA": return HmZigbee.NetworkName("A", _pt);
                case "lblNetB": return HmZigbee.NetworkName("B", _pt);
                case "lblNetC": return HmZigbee.NetworkName("C", _pt);
                case "lblNetD": return HmZigbee.NetworkName("D", _pt);
                case "lblRejoin": return T("Reconectar membros", "Rejoin members");
                case "lblOutputs": return T("Saídas", "Outputs");
                case "lblRelayBlinds": return T("Cortinas nas saídas", "Curtains on outputs");
                case "lblZigbee": return "Zigbee";
                case "lblDailyCheck": return T("Verificação diária às 6:00", "Daily check at 6:00");
                default: return id;
            }
        }

        public string NoModules
        {
            get { return T("Nenhum módulo - ligue os módulos e toque em Procurar", "No modules - power the modules and tap Search"); }
        }

        /// <summary>
        /// T picks the template first, then the placeholders are filled with invariant formatting.
        /// For example, total 3 and online 2 in English give "3 module(s), 2 online".
        /// </summary>
        public string ModulesSummary(int total, int online)
        {
            return string.Format(CultureInfo.InvariantCulture,
                T("{0} módulo(s), {1} online", "{0} module(s), {1} online"), total, online);
        }

        public string CommandsBlocked
        {
            get { return T("comandos bloqueados (licença)", "commands blocked (license)"); }
        }

        public string DiscoveryOn
        {
            get { return T("Busca automática ativa (UDP 39090)", "Automatic discovery on (UDP 39090)"); }
        }

        public string DiscoveryOff
        {
            get
            {
                return T("Busca automática indisponível - informe os IPs na configuração",
                    "Automatic discovery unavailable - enter the IPs in the configuration");
            }
        }

        public string Searching
        {
            get { return T("Procurando módulos na rede...", "Searching modules on the network..."); }
        }

        /// <summary>
        /// The name is appended as given; a null name concatenates as empty and leaves only the
        /// prefix.
        /// </summary>
        public string NewModule(string name)
        {
            return T("Novo módulo encontrado: ", "New module found: ") + name;
        }

        public string ZigbeeSetup(string name)
        {
            return T("Configurando a rede Zigbee do ", "Setting up the Zigbee network of ") + name
                + T(" (o módulo reinicia)", " (the module reboots)");
        }

        /// <summary>
        /// Unlike most messages here, the module name opens the sentence and the localized
        /// explanation follows it.
        /// </summary>
        public string ZigbeeGaveUp(string name)
        {
            return name + T(" não confirmou a rede Zigbee - confira o módulo e escolha a rede de novo na página dele",
                " did not confirm the Zigbee network - check the module and choose the network again on its page");
        }

        /// <summary>
        /// The count comes in as text because Activity forwards whatever follows the second colon
        /// without parsing it, including the "?" it substitutes when that part is missing. The
        /// sentence is built per language rather than through T because the network name sits in
        /// the middle.
        /// </summary>
        public string Rejoining(string key, string count)
        {
            if (_pt)
            {
                return "Reconectando " + count + " módulo(s) na " + HmZigbee.NetworkName(key, true) + ", um a cada 20 s";
            }
            return "Rejoining " + count + " module(s) to " + HmZigbee.NetworkName(key, false) + ", one every 20 s";
        }

        /// <summary>
        /// NoCoordinator and NoMembers both lead with the localized network name for the key, then
        /// append the reason.
        /// </summary>
        public string NoCoordinator(string key)
        {
            return HmZigbee.NetworkName(key, _pt) + T(" sem coordenador: nada a reconectar", " has no coordinator: nothing to rejoin");
        }

        public string NoMembers(string key)
        {
            return HmZigbee.NetworkName(key, _pt) + T(" sem membros IP para reconectar", " has no IP members to rejoin");
        }

        public string ZigbeeChanged
        {
            get
            {
                return T("Rede Zigbee alterada - o módulo reinicia e conecta de novo",
                    "Zigbee network changed - the module reboots and connects again");
            }
        }

        public string Replaced(string name)
        {
            return T("Módulo trocado: ", "Module replaced: ") + name;
        }

        /// <summary>
        /// Turns an activity code into a message. The exact code "search" maps to Searching, and a
        /// known prefix plus colon maps to its message with the text after the first colon as
        /// argument. Any other code is returned verbatim. The code must not be null, since IndexOf
        /// is called on it.
        /// </summary>
        public string Activity(string code)
        {
            if (code == "search")
            {
                return Searching;
            }
            int separator = code.IndexOf(':');
            // Only the first colon splits, so "new:A:B" yields the name "A:B". A code without a
            // colon gets an empty argument, but then none of the prefixes below can match, since
            // each ends in a colon.
            string argument = separator >= 0 ? code.Substring(separator + 1) : string.Empty;
            if (code.StartsWith("new:", StringComparison.Ordinal))
            {
                return NewModule(argument);
            }
            if (code.StartsWith("zigbee:", StringComparison.Ordinal))
            {
                return ZigbeeSetup(argument);
            }
            if (code.StartsWith("replaced:", StringComparison.Ordinal))
            {
                return Replaced(argument);
            }
            if (code.StartsWith("zbgaveup:", StringComparison.Ordinal))
            {
                return ZigbeeGaveUp(argument);
            }
            if (code.StartsWith("rejoin:", StringComparison.Ordinal))
            {
                // The rejoin argument is split again: "rejoin:B:3" gives argument "B:3", key "B"
                // and count "3". "rejoin:B" has no second part, so the count becomes "?".
                string[] parts = argument.Split(':');
                return Rejoining(parts[0], parts.Length > 1 ? parts[1] : "?");
            }
            return code;
        }

        public string Online
        {
            get { return "Online"; }
        }

        public string Offline
        {
            get { return T("Sem conexão", "Offline"); }
        }

        public string WaitingReplacement
        {
            get
            {
                return T("Aguardando o novo módulo - ligue-o (toque de novo para cancelar)",
                    "Waiting for the new module - power it (tap again to cancel)");
            }
        }

        /// <summary>
        /// A null or empty ip leaves just Online or the localized offline text; otherwise " - " and
        /// the address are appended.
        /// </summary>
        public string ModuleStatus(bool online, string ip)
        {
            return (online ? Online : Offline) + (string.IsNullOrEmpty(ip) ? string.Empty : " - " + ip);
        }

        /// <summary>
        /// The model is always shown. Firmware gets a " fw " prefix and the Zigbee text a " - "
        /// separator, and each is left out when null or empty. Firmware "2.1" with no Zigbee text
        /// gives the model followed by " fw 2.1".
        /// </summary>
        public string ModuleInfo(HmModule m, string firmware, string zigbee)
        {
            return m.Model
                + (string.IsNullOrEmpty(firmware) ? string.Empty : " fw " + firmware)
                + (string.IsNullOrEmpty(zigbee) ? string.Empty : " - " + zigbee);
        }

        /// <summary>
        /// Returns empty only when both fuse states are unknown; once either is known, both are
        /// printed.
        /// </summary>
        public string Fuses(bool? f1, bool? f2)
        {
            if (!f1.HasValue && !f2.HasValue)
            {
                return string.Empty;
            }
            string ok = "OK";
            string open = T("aberto", "open");
            // Only an explicit false prints open, so an unknown fuse next to a known one reads OK.
            // For example, f1 false and f2 null give "Fuse 1: open, Fuse 2: OK" in English.
            return T("Fusível 1: ", "Fuse 1: ") + (f1 == false ? open : ok)
                + ", "
                + T("Fusível 2: ", "Fuse 2: ") + (f2 == false ? open : ok);
        }

        public string MemoryError
        {
            get { return T("Erro na memória do módulo", "Module memory error"); }
        }

        /// <summary>
        /// The number is printed as passed, with no offset added, so callers decide whether
        /// numbering starts at 1.
        /// </summary>
        public string InputLabel(int input)
        {
            return T("Entrada ", "Input ") + Number(input);
        }

        public string OutputLabel(int output)
        {
            return T("Saída ", "Output ") + Number(output);
        }

        public string InputsSummary(int count)
        {
            return Number(count) + T(" entradas", " inputs");
        }

        public string OutputsSummary(int count)
        {
            return Number(count) + T(" saídas", " outputs");
        }

        public string InputTypeName(InputType t)
        {
            switch (t)
            {
                case InputType.Interruptor: return T("Interruptor", "Switch");
                case InputType.InterruptorAntirepique: return T("Interruptor (antirrepique)", "Switch (debounced)");
                case InputType.Sensor: return "Sensor";
                case InputType.Desabilitado: return T("Desabilitada", "Disabled");
                // Pulsador and any value outside the listed members fall to default, so an
                // unrecognised input type number shows as a push button.
                default: return T("Pulsador", "Push button");
            }
        }

        public string AnalogTypeName(AnalogType t)
        {
            switch (t)
            {
                case AnalogType.TemperaturaLm35: return T("Temperatura (LM35)", "Temperature (LM35)");
                case AnalogType.TemperaturaNtc: return T("Temperatura (NTC)", "Temperature (NTC)");
                case AnalogType.Luminosidade: return T("Luminosidade", "Light level");
                // Desabilitado and any unlisted value both show as disabled.
                default: return T("Desabilitada", "Disabled");
            }
        }

        public string InitState(OutputInitState s)
        {
            switch (s)
            {
                case OutputInitState.Ligado: return T("Ligada", "On");
                case OutputInitState.Desligado: return T("Desligada", "Off");
                // UltimoEstado and any unlisted value both show as last state.
                default: return T("Último estado", "Last state");
            }
        }

        /// <summary>
        /// Only zero versus nonzero matters. For a push button, nonzero means a hold and zero a
        /// click. Every other type, disabled included, reports nonzero as open and zero as closed.
        /// </summary>
        public string InputEvent(InputType type, int value)
        {
            if (type == InputType.Pulsador)
            {
                return value != 0 ? T("segurado", "hold") : T("clique", "click");
            }
            return value != 0 ? T("aberto", "open") : T("fechado", "closed");
        }

        public string DefaultIoState(bool on)
        {
            return on ? T("Gravado no módulo", "Written to the module") : T("Não gravado", "Not written");
        }

        public string ConfirmAgain
        {
            get { return T("Toque de novo em 10 s para confirmar", "Tap again within 10 s to confirm"); }
        }

        public string Done
        {
            get { return T("Feito", "Done"); }
        }

        public string NeedsOnline
        {
            get { return T("O módulo precisa estar online", "The module must be online"); }
        }

        public string NotForManual
        {
            get { return T("Não disponível para módulo adicionado pelo IP", "Not available for a module added by IP"); }
        }

        public string Cancelled
        {
            get { return T("Cancelado", "Cancelled"); }
        }

        /// <summary>
        /// Relay-driven curtains reuse the RF curtain wording, so both kinds show as "Curtain N"
        /// for the same number.
        /// </summary>
        public string RelayBlindLabel(int pair)
        {
            return BlindLabel(pair);
        }

        public string RelayBlindOutputs(int open, int close)
        {
            return string.Format(CultureInfo.InvariantCulture,
                T("Saída {0} abre, saída {1} fecha", "Output {0} opens, output {1} closes"), open, close);
        }

        /// <summary>
        /// Pairs are numbered from 1 and cover two consecutive outputs. Pair 3 gives outputs 5 and
        /// 6, from 3*2-1 and 3*2.
        /// </summary>
        public string PairLabel(int pair)
        {
            return string.Format(CultureInfo.InvariantCulture,
                T("Saídas {0} e {1}", "Outputs {0} and {1}"), pair * 2 - 1, pair * 2);
        }

        public string PairLights
        {
            get { return T("Duas luzes", "Two lights"); }
        }

        public string PairBlind
        {
            get { return T("Cortina (abre / fecha)", "Curtain (open / close)"); }
        }

        public string RelayBlindsSummary(int count)
        {
            return Number(count) + T(" cortina(s) nas saídas", " curtain(s) on outputs");
        }

        public string BlindsSummary(int count)
        {
            return Number(count) + T(" cortina(s)", " curtain(s)");
        }

        public string BlindLabel(int number)
        {
            return T("Cortina ", "Curtain ") + Number(number);
        }

        public string BlindAdded
        {
            get
            {
                return T("Cortina criada - escolha o modelo do motor e pareie na tela da cortina",
                    "Curtain created - choose the motor model and pair it on the curtain page");
            }
        }

        public string GenericRf
        {
            get { return T("Genérico (aprender do controle)", "Generic (learn from the remote)"); }
        }

        public string PairHint
        {
            get
            {
                return T("Novo código gerado - coloque o motor em programação e toque em Parear",
                    "New code generated - put the motor in programming mode and tap Pair");
            }
        }

        public string LearnHint
        {
            get
            {
                return T("Aprenda os códigos de abrir, fechar e parar do controle",
                    "Learn the open, close and stop codes from the remote");
            }
        }

        public string LearnInstead
        {
            get { return T("Modelo genérico: use Aprender", "Generic model: use Learn"); }
        }

        public string ProgramSent
        {
            get { return T("Comando de pareamento enviado", "Pairing command sent"); }
        }

        public string NewCodeDone
        {
            get { return T("Novo código gerado - pareie o motor de novo", "New code generated - pair the motor again"); }
        }

        /// <summary>
        /// Stop, Program and any other value fall to default and read as stop.
        /// </summary>
        public string ActionName(RfAction action)
        {
            switch (action)
            {
                case RfAction.Open: return T("abrir", "open");
                case RfAction.Close: return T("fechar", "close");
                default: return T("parar", "stop");
            }
        }

        /// <summary>
        /// Both Learned and this method build the sentence per language because the action word
        /// sits mid-sentence; ActionName supplies it already localized.
        /// </summary>
        public string PressRemote(RfAction action)
        {
            if (_pt)
            {
                return "Aperte o botão " + ActionName(action) + " do controle perto do módulo";
            }
            return "Press the " + ActionName(action) + " button of the remote near the module";
        }

        public string Learned(RfAction action)
        {
            if (_pt)
            {
                return "Código de " + ActionName(action) + " aprendido";
            }
            return "Code for " + ActionName(action) + " learned";
        }

        public string ShadeOpening
        {
            get { return T("Abrindo", "Opening"); }
        }

        public string ShadeClosing
        {
            get { return T("Fechando", "Closing"); }
        }

        public string ShadeStopped
        {
            get { return T("Parada", "Stopped"); }
        }

        public string ShadeOpen
        {
            get { return T("Aberta", "Open"); }
        }

        public string ShadeClosed
        {
            get { return T("Fechada", "Closed"); }
        }

        /// <summary>
        /// The position goes through Percent, so 37.6 gives "Open 38%" in English.
        /// </summary>
        public string ShadeOpenPercent(double position)
        {
            return T("Aberta ", "Open ") + Percent(position);
        }

        public string On
        {
            get { return T("Ligada", "On"); }
        }

        public string Off
        {
            get { return T("Desligada", "Off"); }
        }

        /// <summary>
        /// Math.Round with no mode rounds midpoints to the even neighbour, so 42.5 shows 42% and
        /// 43.5 shows 44%. The value is not clamped, so numbers outside 0 to 100 print as they are.
        /// </summary>
        public string Percent(double level)
        {
            return Number((int)Math.Round(level)) + "%";
        }
    }
}
