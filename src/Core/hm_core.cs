/*
 * Holds the module settings enums and the network interfaces the core logic is written against.
 * Strings turns InputType, AnalogType, OutputInitState and RfAction into display text. IHmNetwork
 * opens streams and UDP channels and looks up MACs. IHmUdpChannel broadcasts text and raises
 * Received.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.HomeManager.Core
{
    public enum InputType { Pulsador = 0, Interruptor = 1, Sensor = 2, Desabilitado = 3, InterruptorAntirepique = 4 }

    public enum AnalogType
    {
        Desabilitado = 0, TemperaturaLm35 = 1, TemperaturaNtc = 2, Luminosidade = 3
    }

    public enum OutputInitState
    {
        UltimoEstado = 0, Ligado = 1, Desligado = 2
    }

    public enum RampRate
    {
        Instantaneo = 0, MuitoRapido = 1, Rapido = 2, Medio = 3, Lento = 4, MuitoLento = 5
    }

    public enum RfKind
    {
        FixedCode = 0,
        RollingCode = 1,
        Learned = 2
    }

    /// <summary>
    /// No values are given here, so Open to Program are 0 to 3 in declaration order, and reordering
    /// the members changes their numbers.
    /// </summary>
    public enum RfAction { Open, Close, Stop, Program }

    public interface IHmNetwork
    {
        Task<Stream> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken token);
        IHmUdpChannel OpenUdp(int port);
        string LookupMac(string ip);
    }

    public interface IHmUdpChannel : IDisposable
    {
        event Action<string, string> Received;
        void Broadcast(string text);
    }
}
