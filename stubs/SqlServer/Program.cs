// Stand-in for SQL Server, not the real server: it speaks enough of the TDS protocol on 127.0.0.1 for
// System.Data.SqlClient, takes any login, keeps vales in memory and runs the coi procedures.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

Console.WriteLine($"Listening on 127.0.0.1,{new ServidorSql(int.Parse(args[0])).Puerto}");
await Task.Delay(Timeout.Infinite);

public class ServidorSql
{
    // PRELOGIN options VERSION and ENCRYPTION (not supported).
    static readonly byte[] PreLogin = Convert.FromHexString("00000B00060100110001FF0F0007D0000002");
    // LOGINACK for TDS 7.4, ENVCHANGE to collation Latin1_General_CI_AS, DONE.
    static readonly byte[] Login = Convert.FromHexString("AD0A000174000004000F0007D0E3080007050904D0003400FD000000000000000000000000");
    // Column UserType 0 and Flags nullable (SqlClient reads a non-nullable INTN as a fixed INT), then the type.
    static readonly byte[] Int = Convert.FromHexString("0000000001002604");
    static readonly byte[] NVarCharMax = Convert.FromHexString("000000000100E7FFFF0904D00034");

    readonly TcpListener _Listener;
    /// <summary>
    /// Vales are kept only in memory by this object, so each new ServidorSql starts empty and
    /// nothing outlives the process, unlike data stored by SQL Server.
    /// </summary>
    readonly List<JObject> _Vales = new List<JObject>();

    public int Puerto => ((IPEndPoint)_Listener.LocalEndpoint).Port;

    public ServidorSql(int pPuerto)
    {
        _Listener = new TcpListener(IPAddress.Loopback, pPuerto);
        _Listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var lCliente = await _Listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Atender(lCliente.GetStream()));
            }
        });
    }

    void Atender(Stream pStream)
    {
        var lDatos = new MemoryStream();
        var lCabecera = new byte[8];
        while (true)
        {
            pStream.ReadExactly(lCabecera);
            var lPaquete = new byte[(lCabecera[2] << 8 | lCabecera[3]) - 8];
            pStream.ReadExactly(lPaquete);
            lDatos.Write(lPaquete);
            if ((lCabecera[1] & 1) == 1)
            {
                // Any LOGIN7 packet gets the same fixed acknowledgement, so every user name and
                // password is accepted, whereas SQL Server checks them. Every packet type other
                // than PRELOGIN and LOGIN7, a SQL batch included, is parsed as an RPC call.
                var lRespuesta = lCabecera[0] == 0x12 ? PreLogin : lCabecera[0] == 0x10 ? Login : Rpc(lDatos.ToArray());
                lDatos.SetLength(0);
                for (int lInicio = 0, lLargo; lInicio < lRespuesta.Length; lInicio += lLargo)
                {
                    lLargo = Math.Min(4088, lRespuesta.Length - lInicio);
                    pStream.Write(new byte[] { 4, (byte)(lInicio + lLargo == lRespuesta.Length ? 1 : 0), (byte)((lLargo + 8) >> 8), (byte)(lLargo + 8), 0, 0, 0, 0 });
                    pStream.Write(lRespuesta, lInicio, lLargo);
                }
            }
        }
    }

    byte[] Rpc(byte[] pDatos)
    {
        var lLector = new BinaryReader(new MemoryStream(pDatos), Encoding.Unicode);
        lLector.ReadBytes(lLector.ReadInt32() - 4);
        var lProcedimiento = new string(lLector.ReadChars(lLector.ReadUInt16()));
        lLector.ReadUInt16();
        var lParametros = new Dictionary<string, object?>();
        while (lLector.BaseStream.Position < pDatos.Length)
        {
            lParametros[new string(lLector.ReadChars(lLector.ReadByte()))] = Valor(lLector);
        }
        // Only these two procedure names are handled. Any other gets error 2812, the number SQL
        // Server uses for a missing stored procedure.
        var lFila = lProcedimiento switch
        {
            "[coi].[spValesInsertUpdate]" => InsertUpdate((string)lParametros["@pEntidad"]!, (int)lParametros["@pOpciones"]!),
            "[coi].[spValesConsultas]" => Consultas(lParametros["@pBusqueda"] as string, (int)lParametros["@pOpciones"]!, (bool)lParametros["@pActivo"]!),
            _ => ((int Success, string Data, string MessageError)?)null
        };
        var lEscritor = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        if (lFila is null)
        {
            var lMensaje = $"Could not find stored procedure '{lProcedimiento}'.";
            lEscritor.Write((byte)0xAA);
            lEscritor.Write((short)(14 + lMensaje.Length * 2));
            lEscritor.Write(2812);
            lEscritor.Write((short)(16 << 8 | 62));
            lEscritor.Write((short)lMensaje.Length);
            lEscritor.Write(lMensaje.ToCharArray());
            lEscritor.Write(new byte[6]);
        }
        else
        {
            lEscritor.Write((byte)0x81);
            lEscritor.Write((short)3);
            foreach (var (lNombre, lTipo) in new[] { ("Success", Int), ("Data", NVarCharMax), ("MessageError", NVarCharMax) })
            {
                lEscritor.Write(lTipo);
                lEscritor.Write((byte)lNombre.Length);
                lEscritor.Write(lNombre.ToCharArray());
            }
            lEscritor.Write((byte)0xD1);
            lEscritor.Write((byte)4);
            lEscritor.Write(lFila.Value.Success);
            foreach (var lTexto in new[] { lFila.Value.Data, lFila.Value.MessageError })
            {
                // PLP: total length, one chunk unless empty, then length 0.
                lEscritor.Write((long)lTexto.Length * 2);
                if (lTexto.Length > 0)
                {
                    lEscritor.Write(lTexto.Length * 2);
                    lEscritor.Write(lTexto.ToCharArray());
                }
                lEscritor.Write(0);
            }
        }
        lEscritor.Write((byte)0xFD);
        lEscritor.Write((short)(lFila is null ? 2 : 0));
        lEscritor.Write(new byte[10]);
        return ((MemoryStream)lEscritor.BaseStream).ToArray();
    }

    static object? Valor(BinaryReader pLector)
    {
        pLector.ReadByte();
        var lTipo = pLector.ReadByte();
        if (lTipo != 0xE7)
        {
            pLector.ReadByte();
            return pLector.ReadByte() == 0 ? null : lTipo == 0x68 ? pLector.ReadBoolean() : pLector.ReadInt32();
        }
        var lMaximo = pLector.ReadUInt16();
        pLector.ReadBytes(5);
        if (lMaximo != 0xFFFF)
        {
            var lLargo = pLector.ReadUInt16();
            return lLargo == 0xFFFF ? null : new string(pLector.ReadChars(lLargo / 2));
        }
        // PLP: total length (-1: NULL), then chunks, each after its length, up to length 0.
        var lTexto = pLector.ReadInt64() == -1 ? null : "";
        for (int lLargo; lTexto != null && (lLargo = pLector.ReadInt32()) > 0;)
        {
            lTexto += new string(pLector.ReadChars(lLargo / 2));
        }
        return lTexto;
    }

    (int, string, string) InsertUpdate(string pEntidad, int pOpciones)
    {
        var lVale = JObject.Parse(pEntidad);
        lock (_Vales)
        {
            if (pOpciones == 1)
            {
                _Vales.Add(lVale);
                lVale["IdVale"] = _Vales.Count;
            }
            else if (pOpciones == 2 && (int?)lVale["IdVale"] is int lIdVale && lIdVale >= 1 && lIdVale <= _Vales.Count)
            {
                _Vales[lIdVale - 1] = lVale;
            }
            else
            {
                return (0, "", pOpciones == 2 ? $"No existe el vale {lVale["IdVale"]}." : $"Opción {pOpciones} desconocida.");
            }
        }
        return (1, lVale.ToString(Formatting.None), "");
    }

    (int, string, string) Consultas(string? pBusqueda, int pOpciones, bool pActivo)
    {
        if (pOpciones != 1)
        {
            return (0, "", $"Opción {pOpciones} desconocida.");
        }
        lock (_Vales)
        {
            var lVales = _Vales.Where(v => (bool?)v["Activo"] == pActivo && v.ToString(Formatting.None).Contains(pBusqueda ?? "", StringComparison.OrdinalIgnoreCase));
            return (1, JsonConvert.SerializeObject(lVales), "");
        }
    }
}
