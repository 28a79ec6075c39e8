// Stand-in for the Crestron Home control system (no such system runs here): a console host that
// loads the driver through HomeManagerEntryPoint, applies configuration, lists the devices, reads
// and sets properties, runs commands and prints every property change, event and log line. It
// also starts and drives the simulated modules and the licence-server stand-in. It is the program's start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.HomeManager.CrestronDriver;

namespace EvvoNia.HomeManager.Host
{
    public static class Program
    {
        private const string Bind = "127.0.0.1";
        private const string Broadcast = "127.0.0.254";

        private const string Help = @"Comandos, um por linha:
  config ITEM VALOR          item de configuração: language, moduleIps, acceptNewModules, dimmerRamp
  devices                    lista os dispositivos (id, tipo, nome)
  get DISPOSITIVO [PROP]     lê uma ou todas as propriedades
  commands DISPOSITIVO       lista os comandos e eventos
  run DISPOSITIVO CMD [ARG]  executa um comando com o seu argumento
  module IP MODELO ID        liga um módulo simulado (modelos: HM-8R, HM-4D, HM-RF)
  off IP | on IP             desliga ou liga um módulo simulado
  press IP ENTRADA [hold]    aperta uma entrada (clique, ou segurado)
  input IP ENTRADA open|closed   muda uma entrada de interruptor ou sensor
  remote IP CODIGO           aperta um botão de controle RF perto do módulo
  wait SEGUNDOS              espera
  quit                       sai";

        public static int Main(string[] args)
        {
            var data = "hm-data";
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--data") data = args[i + 1];

            Environment.SetEnvironmentVariable("HM_BIND_ADDRESS", Bind);
            Environment.SetEnvironmentVariable("HM_BROADCAST_ADDRESS", Broadcast);

            using (var license = new LicenseServerStandIn())
            using (var modules = new SimulatedModules(Broadcast))
            {
                Environment.SetEnvironmentVariable("HM_LICENSE_URL", license.Url);
                modules.Log += line => Print("[módulo] " + line);
                var creation = new DriverControllerCreationArgs
                {
                    DataDirectory = Path.GetFullPath(data),
                    Mac = "02:00:00:00:00:01",
                    InstanceId = "console-host",
                    SystemVersion = "1.0",
                    SystemType = "Console",
                    ProjectName = "Home Manager IP",
                    Log = line => Print("[log] " + line),
                };
                var host = (DispatchingDeviceController)new HomeManagerEntryPoint().CreateDriverControllerInstance(creation);
                host.PropertyChangedEvent += (d, p, v) => Print("[prop] " + d + "." + p + " = " + v);
                host.EventRaisedEvent += (d, e, _) => Print("[evento] " + d + "." + e);
                host.DefinitionChangedEvent += d => Print("[definição] " + d + " mudou");
                host.DeviceAdded += (id, d) => Print("[dispositivo +] " + Describe(host, id));
                host.DeviceRemoved += id => Print("[dispositivo -] " + id);
                Print("Driver carregado, dados em " + creation.DataDirectory + "; 'help' lista os comandos");
                host.Start();

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0 || words[0].StartsWith("#", StringComparison.Ordinal)) continue;
                    if (words[0] == "quit") break;
                    try { Execute(host, modules, words); }
                    catch (Exception ex) { Print("erro: " + ex.Message); }
                }
                host.Stop();
                host.Dispose();
            }
            return 0;
        }

        private static void Execute(DispatchingDeviceController host, SimulatedModules modules, string[] w)
        {
            string Rest(int from) { return string.Join(" ", w.Skip(from)); }
            SimulatedModule Module() { return modules[w[1]] ?? throw new ArgumentException("nenhum módulo simulado em " + w[1]); }
            int Number(int index) { return int.Parse(w[index], CultureInfo.InvariantCulture); }

            switch (w[0])
            {
                case "help": Print(Help); break;
                case "config":
                    host.ApplyConfiguration(new Dictionary<string, DriverEntityValue> { { w[1], new DriverEntityValue(Rest(2)) } });
                    Print("ok");
                    break;
                case "devices":
                    foreach (var d in host.Devices) Print(Describe(host, d.Key));
                    break;
                case "get":
                    var entity = Entity(host, w[1]);
                    foreach (var p in w.Length > 2 ? new List<string> { w[2] } : entity.PropertyIds)
                        Print(w[1] + "." + p + " = " + entity.GetValue(p));
                    break;
                case "commands":
                    var e = Entity(host, w[1]);
                    foreach (var c in e.CommandIds)
                    {
                        var parameters = e.Command(c).Definition.Parameters;
                        Print("comando " + c + string.Concat(parameters.Select(p => " " + p.Key + ":" + p.Value.Type.Type)));
                    }
                    foreach (var ev in e.RegisteredEventIds) Print("evento " + ev);
                    break;
                case "run":
                    var result = host.Execute(w[1], w[2], Arguments(Entity(host, w[1]), w[2], Rest(3)));
                    Print(result.Success ? "ok" : "erro: " + result.Error);
                    break;
                case "module": modules.Start(w[1], w[2], w[3]); break;
                case "off": Module().PowerOff(); break;
                case "on": Module().PowerOn(); break;
                case "press": Module().Press(Number(2), w.Length > 3 && w[3] == "hold"); break;
                case "input": Module().SetInput(Number(2), w[3] == "open"); break;
                case "remote": Module().PressRemote(w[2]); break;
                case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(w[1], CultureInfo.InvariantCulture))); break;
                default: Print("comando desconhecido: " + w[0] + " ('help' lista os comandos)"); break;
            }
        }

        private static ReflectedDriverEntity Entity(DispatchingDeviceController host, string id)
        {
            return host.Device(id) ?? throw new ArgumentException("dispositivo desconhecido: " + id);
        }

        /// <summary>The argument typed as the command's parameter says: a flag, a number or text.</summary>
        private static Dictionary<string, DriverEntityValue> Arguments(ReflectedDriverEntity entity, string command, string text)
        {
            var args = new Dictionary<string, DriverEntityValue>();
            var definition = entity.Command(command)?.Definition;
            if (definition == null || text.Length == 0) return args;
            foreach (var p in definition.Parameters)
            {
                switch (p.Value.Type.Type)
                {
                    case DriverEntityValueType.Boolean: args[p.Key] = new DriverEntityValue(bool.Parse(text)); break;
                    case DriverEntityValueType.Number:
                    case DriverEntityValueType.Decimal: args[p.Key] = new DriverEntityValue(double.Parse(text, CultureInfo.InvariantCulture)); break;
                    default: args[p.Key] = new DriverEntityValue(text); break;
                }
            }
            return args;
        }

        private static string Describe(DispatchingDeviceController host, string id)
        {
            var description = host.Description(id);
            if (description == null) return id + " (plataforma) " + host.Device(id).GetValue("lblPlatformTitle");
            var d = ReflectedDriverEntity.DescribeDataType(description);
            return id + " (" + d["UxCategory"] + ") " + host.Device(id).GetValue("deviceLabel") + " - " + d["Model"] + " " + d["SerialNumber"];
        }

        private static void Print(string text)
        {
            lock (Console.Out) Console.WriteLine(text);
        }
    }
}
