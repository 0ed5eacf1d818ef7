using System;
using System.Threading;
using System.Windows.Forms;

namespace TSLauncher;

/// <summary>
/// จุดเริ่มโปรแกรม: หน้าต่างเดียว (ส่งติ๊กเก็ตให้ตัวที่เปิดอยู่) หรือหลายหน้าต่าง แยกตามไอดี/ช่อง
/// </summary>
internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var cfg = LauncherConfig.Load();
        var ticket = ProtocolHandler.Parse(args);

        if (!cfg.MultiInstance)
        {
            // เกมเดี่ยว: มีตัวเปิดอยู่แล้ว = ส่งติ๊กเก็ตให้มันแล้วออก
            using var single = new Mutex(true, "ZalviVan.Launcher", out bool first);
            if (!first)
            {
                if (ticket != null) ProtocolHandler.HandOff(ticket.Token);
                return;
            }
            Application.Run(new MainForm(cfg, ticket));
        }
        else if (ticket is { Acc: > 0 })
        {
            // ไอดีนี้เปิดอยู่แล้ว = ส่งติ๊กเก็ตให้หน้าต่างนั้นแล้วโฟกัส
            var accLock = AccountLock.TryClaim(ticket.Acc);
            if (accLock == null)
            {
                AccountLock.HandOff(ticket.Acc, ticket.Token);
                AccountLock.Focus(ticket.Acc);
                return;
            }
            Application.Run(new MainForm(cfg, ticket, 1, accLock));
        }
        else
        {
            // ไม่ผูกไอดี: ใช้ช่องว่างช่องแรก (แต่ละช่องมีโฟลเดอร์ profile ของตัวเอง)
            int slot = 1;
            Mutex slotLock;
            while (true)
            {
                slotLock = new Mutex(true, "ZalviVan.Slot." + slot, out bool created);
                if (created) break;
                slotLock.Dispose();
                slot++;
            }
            Application.Run(new MainForm(cfg, ticket, slot));
            GC.KeepAlive(slotLock);
        }
    }
}
