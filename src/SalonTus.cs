using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// Ses sayfasi acik olan tarayiciya uzaktan hata ayiklama portu uzerinden baglanir; sayfadan
// PTT tusunu sorar (pttSor), tusun durumunu pencere odakta olmasa da okuyup sayfaya bildirir (pttBas).
// "bildirim" komutuyla ayrica tepside bir baloncuk gosterir.
static class SalonTus {
  static ClientWebSocket ws;
  static int no;

  [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
  [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
  [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
  [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int k);
  [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern bool Shell_NotifyIcon(int m, IkonVerisi d);

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  class IkonVerisi {
    public int cbSize = Marshal.SizeOf(typeof(IkonVerisi));
    public IntPtr hWnd;
    public int uID;
    public int uFlags;
    public int uCallbackMessage;
    public IntPtr hIcon;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
    public int dwState;
    public int dwStateMask;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
    public int uVersion;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
    public int dwInfoFlags;
  }

  // Bildirimi dogrudan Shell_NotifyIcon ile gosteririz; olmazsa NotifyIcon baloncuguna duseriz.
  static void Goster(NotifyIcon n, string baslik, string metin) {
    try {
      var a = BindingFlags.NonPublic | BindingFlags.Instance;
      var d = new IkonVerisi();
      d.hWnd = ((NativeWindow)typeof(NotifyIcon).GetField("window", a).GetValue(n)).Handle;
      d.uID = (int)typeof(NotifyIcon).GetField("id", a).GetValue(n);
      d.uFlags = 0x10;
      d.szInfo = metin.Length > 250 ? metin.Substring(0, 250) : metin;
      d.szInfoTitle = baslik.Length > 60 ? baslik.Substring(0, 60) : baslik;
      d.dwInfoFlags = 0x10;
      if (Shell_NotifyIcon(1, d)) return;
    } catch (Exception) { }
    n.ShowBalloonTip(8000, baslik, metin, ToolTipIcon.None);
  }

  static string Coz(string s) {
    return Encoding.UTF8.GetString(Convert.FromBase64String(s));
  }

  // Bildirim: "bildirim <uygulama-pid> <baslik b64> <metin b64>".
  // Baloncuga ya da simgeye tiklayinca uygulamanin penceresi one gelir ve 7 doner.
  static int Bildir(int pid, string baslik, string metin) {
    int kod = 0;
    using (var n = new NotifyIcon())
    using (var z = new System.Windows.Forms.Timer())
    {
      n.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
      n.Text = "Oyun Salonu";
      EventHandler g = (s, v) => {
        kod = 7;
        try {
          var k = Process.GetProcessById(pid).MainWindowHandle;
          if (IsIconic(k)) ShowWindow(k, 9);
          SetForegroundWindow(k);
        } catch (Exception) { }
        Application.ExitThread();
      };
      n.BalloonTipClicked += g;
      n.Click += g;
      n.Visible = true;
      Goster(n, baslik, metin);
      // Tiklanmazsa bildirim belli bir sure sonra kendiliginden sona erer.
      z.Interval = 12000;
      z.Tick += (s, v) => Application.ExitThread();
      z.Start();
      Application.Run();
      n.Visible = false;
    }
    return kod;
  }

  [STAThread]
  static int Main(string[] a) {
    if (a.Length == 4 && a[0] == "bildirim") {
      try { return Bildir(int.Parse(a[1]), Coz(a[2]), Coz(a[3])); }
      catch (Exception) { return 1; }
    }
    if (a.Length < 1) return 2;
    bool sahip;
    using (var tek = new Mutex(true, "OyunSalonuTus", out sahip)) {
      if (!sahip) return 0;
      var son = DateTime.UtcNow;
      while ((DateTime.UtcNow - son).TotalSeconds < 20) {
        var hedef = Bul(a[0]);
        if (hedef != null) {
          try { Izle(hedef); } catch (Exception) { }
          son = DateTime.UtcNow; // Baglanti koptu; 20 sn boyunca yeniden bulmayi dene
        }
        Thread.Sleep(500);
      }
    }
    return 0;
  }

  static string Bul(string profil) {
    try {
      var s = File.ReadAllLines(Path.Combine(profil, "DevToolsActivePort"));
      var r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:" + int.Parse(s[0]) + "/json");
      r.Proxy = null;
      r.Timeout = 2000;
      using (var acik = r.GetResponse())
      using (var o = new StreamReader(acik.GetResponseStream(), Encoding.UTF8)) {
        var m = Regex.Match(o.ReadToEnd(),
            "\"url\":\\s*\"https://[^\"]*/ses/[^\"]*\",\\s*\"webSocketDebuggerUrl\":\\s*\"(ws://127\\.0\\.0\\.1:[^\"]+)\"");
        return m.Success ? m.Groups[1].Value : null;
      }
    } catch (Exception) {
      return null;
    }
  }

  static void Izle(string adres) {
    using (ws = new ClientWebSocket()) {
      // Sistem proxy'si kullanilmasin
      ws.Options.Proxy = null;
      Bekle(ws.ConnectAsync(new Uri(adres), CancellationToken.None));
      int vk = 0, sayac = 0;
      bool basili = false;
      while (true) {
        if (sayac-- <= 0) {
          sayac = 25;
          vk = Calistir("window.pttSor?window.pttSor():0");
          if (vk < 0 || vk > 254) vk = 0;
        }
        bool b = vk > 0 && (GetAsyncKeyState(vk) & 0x8000) != 0;
        if (b != basili) {
          basili = b;
          Calistir("window.pttBas?window.pttBas(" + (b ? "true" : "false") + "):0");
        }
        Thread.Sleep(15);
      }
    }
  }

  static void Bekle(System.Threading.Tasks.Task t) {
    if (!t.Wait(4000)) throw new TimeoutException();
  }

  static int Calistir(string js) {
    var msg = Encoding.UTF8.GetBytes("{\"id\":" + (++no) + ",\"method\":\"Runtime.evaluate\",\"params\":{\"returnByValue\":true,\"expression\":\"" + js + "\"}}");
    Bekle(ws.SendAsync(new ArraySegment<byte>(msg), WebSocketMessageType.Text, true, CancellationToken.None));
    var tampon = new byte[8192];
    string cevap;
    do {
      var sb = new StringBuilder();
      WebSocketReceiveResult sonuc;
      do {
        var al = ws.ReceiveAsync(new ArraySegment<byte>(tampon), CancellationToken.None);
        Bekle(al);
        sonuc = al.Result;
        if (sonuc.MessageType == WebSocketMessageType.Close) throw new IOException();
        sb.Append(Encoding.UTF8.GetString(tampon, 0, sonuc.Count));
      } while (!sonuc.EndOfMessage);
      cevap = sb.ToString();
    } while (!Regex.IsMatch(cevap, "^\\{\"id\":" + no + ","));
    var m = Regex.Match(cevap, "\"value\":(-?\\d+)");
    return m.Success ? int.Parse(m.Groups[1].Value) : 0;
  }
}
