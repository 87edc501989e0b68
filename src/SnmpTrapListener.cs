/*
 * Receives SNMP traps and informs on a background thread that owns one UDP socket, turning each
 * packet into a TrapEventArgs record. A packet is parsed into messages; v1 traps, v2c traps and
 * informs each go to their own handler, which fills in a trap OID, a description from a fixed
 * table or the MIB repository, and a severity from exact OID matches. Informs are acknowledged to
 * the sender before being handled. Every record goes into a capped newest-first TrapLog under a
 * lock and is then raised through TrapReceived on the WPF dispatcher. Start, Stop and the listener
 * loop share the static running flag, socket and port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace NORROMEX
{
    /// <summary>
    /// SNMP Trap Listener — 监听 SNMP Traps (v1, v2c, v3)
    /// 
    /// 使用方式:
    ///   SnmpTrapListener.Start();  // 监听 UDP 162
    ///   SnmpTrapListener.TrapReceived += (trap) => { /* 处理 */ };
    /// </summary>
    public static class SnmpTrapListener
    {
        /// <summary>
        /// Created by the listener thread and closed by Stop; closing it is what unblocks a pending
        /// Receive.
        /// </summary>
        private static UdpClient? _udpClient;
        private static Thread? _listenerThread;
        /// <summary>
        /// Set by Start before the thread starts and read by the loop when binding; Port keeps
        /// reporting it even after a bind failure.
        /// </summary>
        private static int _port = 162;
        /// <summary>
        /// Shared by Start, Stop and the listener loop; the loop clears it on a bind failure or
        /// other setup error, which lets Start run again.
        /// </summary>
        private static bool _isRunning;

        /// <summary>
        /// Trap 日志（最近接收的 Trap 记录）
        /// </summary>
        public static List<TrapEventArgs> TrapLog { get; } = new();

        /// <summary>
        /// Trap 接收事件
        /// </summary>
        public static event Action<TrapEventArgs>? TrapReceived;

        public static bool IsRunning => _isRunning;
        public static int Port => _port;

        // 常用 Trap OID 描述
        private static readonly Dictionary<string, string> WellKnownTraps = new()
        {
            { "1.3.6.1.6.3.1.1.5.1", "coldStart — Device rebooted (cold start)" },
            { "1.3.6.1.6.3.1.1.5.2", "warmStart — Device restarted (warm start)" },
            { "1.3.6.1.6.3.1.1.5.3", "linkDown — Network interface went DOWN" },
            { "1.3.6.1.6.3.1.1.5.4", "linkUp — Network interface came UP" },
            { "1.3.6.1.6.3.1.1.5.5", "authenticationFailure — SNMP auth failed" },
            { "1.3.6.1.2.1.33.2.1", "upsTrapOnBattery — UPS switched to BATTERY power" },
            { "1.3.6.1.2.1.33.2.2", "upsTrapTestCompleted — UPS self-test completed" },
            { "1.3.6.1.2.1.33.2.3", "upsTrapAlarmEntryAdded — UPS alarm raised" },
            { "1.3.6.1.2.1.33.2.4", "upsTrapAlarmEntryRemoved — UPS alarm cleared" },
            { "1.3.6.1.4.1.318.0.5", "APC: UPS on battery" },
            { "1.3.6.1.4.1.318.0.9", "APC: UPS returned to utility power" },
            { "1.3.6.1.4.1.318.0.24", "APC: UPS battery needs replacement" },
            { "1.3.6.1.4.1.318.0.33", "APC: UPS overload" },
            { "1.3.6.1.4.1.534.1.11.4.1", "Eaton: UPS on battery" },
            { "1.3.6.1.4.1.534.1.11.4.2", "Eaton: UPS returned to AC" },
        };

        /// <summary>
        /// 启动 Trap 监听器
        /// </summary>
        public static void Start(int port = 162)
        {
            // A second Start while running is ignored, including one asking for a different port.
            if (_isRunning) return;
            _isRunning = true;
            _port = port;

            _listenerThread = new Thread(ListenerLoop)
            {
                IsBackground = true,
                Name = "SNMP-Trap-Listener"
            };
            _listenerThread.Start();
        }

        private static void ListenerLoop()
        {
            try
            {
                // Binding happens on the listener thread, so a bind failure is reported through
                // TrapReceived rather than thrown to the caller of Start.
                _udpClient = new UdpClient(_port);

                while (_isRunning)
                {
                    try
                    {
                        IPEndPoint remoteEP = new(IPAddress.Any, 0);
                        // Receive blocks until a datagram arrives and fills the endpoint with the
                        // sender's address and port, which an inform reply is sent back to.
                        byte[] data = _udpClient.Receive(ref remoteEP);
                        string senderIp = remoteEP.Address.ToString();

                        ProcessPacket(data, senderIp, remoteEP);
                    }
                    catch (SocketException) when (!_isRunning)
                    {
                        // When Stop has cleared the running flag and closed the socket, the
                        // resulting socket error ends the loop; other receive errors are skipped,
                        // and after Stop the false loop condition ends it anyway.
                        break;
                    }
                    catch (Exception)
                    {
                        // 忽略接收错误，继续监听
                    }
                }
            }
            catch (SocketException)
            {
                // Port 162 may require admin — report the bind failure
                _isRunning = false;
                // The bind failure is delivered as a synthetic warning record straight to
                // TrapReceived; unlike real traps it is not added to TrapLog.
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    TrapReceived?.Invoke(new TrapEventArgs
                    {
                        Timestamp = DateTime.Now,
                        SourceIp = "System",
                        Version = "error",
                        TrapOid = "bind-failed",
                        Description = $"Cannot listen on port {_port} — run as Administrator or use a port above 1024",
                        Severity = TrapSeverity.Warning
                    });
                });
            }
            catch (Exception)
            {
                // Any other setup failure stops the listener silently, with no event raised.
                _isRunning = false;
            }
        }

        /// <summary>
        /// 解析 SNMP 消息并支持 v1 / v2c / v3 Trap
        /// </summary>
        private static void ProcessPacket(byte[] data, string senderIp, IPEndPoint sender)
        {
            try
            {
                // A datagram that is not valid SNMP makes parsing throw and is dropped by the
                // catch below.
                IList<ISnmpMessage> messages = MessageFactory.ParseMessages(data, 0, data.Length, new UserRegistry());

                // One datagram can hold several messages; message types other than the three
                // handled here are ignored.
                foreach (var msg in messages)
                {
                    if (msg is TrapV1Message trapV1)
                    {
                        HandleTrapV1(trapV1, senderIp);
                    }
                    else if (msg is TrapV2Message trapV2)
                    {
                        HandleTrapV2(trapV2, senderIp);
                    }
                    else if (msg is InformRequestMessage informReq)
                    {
                        // The sender repeats an inform until it is answered
                        byte[] response = new ResponseMessage(informReq.RequestId(), informReq.Version, informReq.Community(),
                            ErrorCode.NoError, 0, informReq.Variables()).ToBytes();
                        // The reply echoes the inform's request id, version, community and
                        // variables with no error, and is sent before the event is raised.
                        _udpClient?.Send(response, response.Length, sender);
                        HandleInform(informReq, senderIp);
                    }
                }
            }
            catch (Exception)
            {
                // 非SNMP或解析失败，忽略
            }
        }

        /// <summary>
        /// 处理 SNMPv1 Trap
        /// </summary>
        private static void HandleTrapV1(TrapV1Message msg, string senderIp)
        {
            // Variable bindings are copied as OID and value strings; a null list becomes empty and
            // a null value becomes an empty string.
            var trap = new TrapEventArgs
            {
                Timestamp = DateTime.Now,
                SourceIp = senderIp,
                Version = "v1",
                Enterprise = msg.Enterprise.ToString(),
                GenericTrap = (int)msg.Generic,
                SpecificTrap = msg.Specific,
                Variables = msg.Variables()?.Select(v => new TrapVariable
                {
                    Oid = v.Id.ToString(),
                    Value = v.Data?.ToString() ?? ""
                }).ToList() ?? new()
            };

            // 映射通用 Trap 类型到标准 OID
            trap.TrapOid = MapGenericTrap(msg.Generic, trap.Enterprise, trap.SpecificTrap);
            // Worked example: an enterprise-specific trap with enterprise 1.3.6.1.4.1.318 and
            // specific 5 maps to 1.3.6.1.4.1.318.0.5, which is in the well-known table and is
            // classified Critical.
            trap.Description = GetTrapDescription(trap.TrapOid, trap.Enterprise);
            trap.Severity = ClassifySeverity(trap);

            RaiseTrapEvent(trap);
        }

        /// <summary>
        /// 处理 SNMPv2c Trap
        /// SNMPv2c trap 中，trap OID 在 snmpTrapOID.0 变量绑定中
        /// </summary>
        private static void HandleTrapV2(TrapV2Message msg, string senderIp)
        {
            // Bindings are materialized once so the trap-OID lookup and the copied variable list
            // read the same items.
            var varList = msg.Variables()?.ToList() ?? new();
            
            // Only the value of this binding identifies the trap; the binding itself also stays in
            // Variables.
            var trapOidVar = varList.FirstOrDefault(v => v.Id.ToString() == "1.3.6.1.6.3.1.1.4.1.0");
            
            var trap = new TrapEventArgs
            {
                Timestamp = DateTime.Now,
                SourceIp = senderIp,
                Version = "v2c"
            };

            // Without that binding the OID becomes the text unknown, which matches no exact
            // severity rule and so falls to Warning.
            trap.TrapOid = trapOidVar?.Data?.ToString() ?? "unknown";
            trap.Variables = varList.Select(v => new TrapVariable
            {
                Oid = v.Id.ToString(),
                Value = v.Data?.ToString() ?? ""
            }).ToList();

            // v2c records leave Enterprise null and the generic and specific codes at zero.
            trap.Description = GetTrapDescription(trap.TrapOid, "");
            trap.Severity = ClassifySeverity(trap);

            RaiseTrapEvent(trap);
        }

        /// <summary>
        /// 处理 SNMPv2 Inform (需要确认的 Trap) — 同样按 SNMPv2c 解析
        /// </summary>
        private static void HandleInform(InformRequestMessage msg, string senderIp)
        {
            var varList = msg.Variables()?.ToList() ?? new();
            var trapOidVar = varList.FirstOrDefault(v => v.Id.ToString() == "1.3.6.1.6.3.1.1.4.1.0");
            
            var trap = new TrapEventArgs
            {
                Timestamp = DateTime.Now,
                SourceIp = senderIp,
                Version = "v2c-inform"
            };

            trap.TrapOid = trapOidVar?.Data?.ToString() ?? "unknown";
            trap.Variables = varList.Select(v => new TrapVariable
            {
                Oid = v.Id.ToString(),
                Value = v.Data?.ToString() ?? ""
            }).ToList();

            trap.Description = GetTrapDescription(trap.TrapOid, "");
            trap.Severity = ClassifySeverity(trap);

            RaiseTrapEvent(trap);
        }

        /// <summary>
        /// 将 SNMPv1 Generic Trap Code 映射到标准 OID
        /// </summary>
        private static string MapGenericTrap(GenericCode generic, string enterprise, int specific) => generic switch
        {
            GenericCode.ColdStart => "1.3.6.1.6.3.1.1.5.1",
            GenericCode.WarmStart => "1.3.6.1.6.3.1.1.5.2",
            GenericCode.LinkDown => "1.3.6.1.6.3.1.1.5.3",
            GenericCode.LinkUp => "1.3.6.1.6.3.1.1.5.4",
            GenericCode.AuthenticationFailure => "1.3.6.1.6.3.1.1.5.5",
            GenericCode.EnterpriseSpecific => $"{enterprise}.0.{specific}", // enterprise-specific trap: enterprise.0.specific (RFC 3584)
            _ => enterprise
        };

        /// <summary>
        /// 获取 Trap 的人类可读描述
        /// </summary>
        private static string GetTrapDescription(string trapOid, string enterprise)
        {
            // Lookup order: fixed table, then the MIB repository by exact OID, then the vendor and
            // UPS-MIB prefixes, then a generic label with the raw OID.
            if (WellKnownTraps.TryGetValue(trapOid, out var desc))
                return desc;

            var entry = MibRepository.GetByOid(trapOid);
            // A repository entry without a description still gets a label, using the fixed text
            // Enterprise trap.
            if (entry != null) return entry.Name + " — " + (entry.Description ?? "Enterprise trap");

            // Check enterprise OID prefix
            if (trapOid.StartsWith("1.3.6.1.4.1.318")) return $"APC Enterprise Trap: {trapOid}";
            if (trapOid.StartsWith("1.3.6.1.4.1.534")) return $"Eaton Enterprise Trap: {trapOid}";
            if (trapOid.StartsWith("1.3.6.1.2.1.33")) return $"UPS MIB Trap: {trapOid}";
            
            return $"Trap: {trapOid}";
        }

        /// <summary>
        /// 分类 Trap 严重性
        /// </summary>
        private static TrapSeverity ClassifySeverity(TrapEventArgs trap)
        {
            // Severity depends only on exact equality with the listed OIDs, checked Critical
            // first, then Warning, then Info.
            string oid = trap.TrapOid;
            
            // Critical events
            if (oid == "1.3.6.1.6.3.1.1.5.3" ||          // linkDown
                oid == "1.3.6.1.4.1.318.0.5" ||          // APC: on battery
                oid == "1.3.6.1.2.1.33.2.1" ||           // UPS on battery
                oid == "1.3.6.1.2.1.33.2.3" ||           // UPS alarm added
                oid == "1.3.6.1.4.1.318.0.24" ||         // APC: battery needs replacing
                oid == "1.3.6.1.4.1.318.0.33" ||         // APC: overload
                oid == "1.3.6.1.4.1.534.1.11.4.1")       // Eaton on battery
                return TrapSeverity.Critical;

            // Warning events
            if (oid == "1.3.6.1.6.3.1.1.5.5" ||          // authenticationFailure
                oid == "1.3.6.1.6.3.1.1.5.1" ||          // coldStart
                oid == "1.3.6.1.6.3.1.1.5.2" ||          // warmStart
                oid == "1.3.6.1.2.1.33.2.2")             // test completed
                return TrapSeverity.Warning;

            // Info events
            if (oid == "1.3.6.1.6.3.1.1.5.4" ||          // linkUp
                oid == "1.3.6.1.2.1.33.2.4" ||           // alarm cleared
                oid == "1.3.6.1.4.1.318.0.9" ||          // APC: back to utility
                oid == "1.3.6.1.4.1.534.1.11.4.2")       // Eaton: back to AC
                return TrapSeverity.Info;

            // Anything unmatched, including unknown and any mapped v1 OID not listed above, is
            // treated as Warning.
            return TrapSeverity.Warning; // default to Warning for unknown traps
        }

        /// <summary>
        /// 引发 Trap 事件
        /// </summary>
        private static void RaiseTrapEvent(TrapEventArgs args)
        {
            // The list object itself is the lock, shared with ClearLog, because it is written from
            // the listener thread.
            lock (TrapLog)
            {
                TrapLog.Insert(0, args); // newest first
                // Inserting at the front and dropping the last item keeps at most 200 records,
                // newest at index 0; the 201st trap evicts the oldest.
                if (TrapLog.Count > 200)
                    TrapLog.RemoveAt(TrapLog.Count - 1);
            }

            // Handlers run later on the UI thread through BeginInvoke; with no current WPF
            // application the record is still logged but no event fires.
            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
            {
                TrapReceived?.Invoke(args);
            });
        }

        /// <summary>
        /// 停止监听
        /// </summary>
        public static void Stop()
        {
            // Clearing the flag first makes the socket error from Close end the loop instead of
            // being skipped.
            _isRunning = false;
            try { _udpClient?.Close(); } catch { }
            try { _udpClient?.Dispose(); } catch { }
            _udpClient = null;
            // The thread is not joined; it exits on its own once Receive fails.
            _listenerThread = null;
        }

        public static void ClearLog()
        {
            lock (TrapLog)
            {
                TrapLog.Clear();
            }
        }
    }

    /// <summary>
    /// Trap 事件参数
    /// </summary>
    public class TrapEventArgs
    {
        public DateTime Timestamp { get; set; }
        public string SourceIp { get; set; }
        public string Version { get; set; }  // v1, v2c, v2c-inform
        public string TrapOid { get; set; }
        /// <summary>
        /// Set only for v1 traps; null for v2c and inform records.
        /// </summary>
        public string Enterprise { get; set; }
        public int GenericTrap { get; set; }
        public int SpecificTrap { get; set; }
        public string Description { get; set; }
        public TrapSeverity Severity { get; set; }
        /// <summary>
        /// Computed from Severity on every read; it is not stored.
        /// </summary>
        public string SeverityIcon => Severity switch
        {
            TrapSeverity.Critical => "🔴",
            TrapSeverity.Warning => "🟡",
            TrapSeverity.Info => "🟢",
            _ => "⚪"
        };
        /// <summary>
        /// Defaults to an empty list, so it is never null unless a caller assigns null.
        /// </summary>
        public List<TrapVariable> Variables { get; set; } = new();
    }

    /// <summary>
    /// Trap 变量绑定
    /// </summary>
    public class TrapVariable
    {
        public string Oid { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Info is the zero value, so a record whose Severity is never set counts as Info.
    /// </summary>
    public enum TrapSeverity { Info, Warning, Critical }
}
