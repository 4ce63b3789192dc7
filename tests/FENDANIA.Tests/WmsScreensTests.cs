using System;
using System.Linq;
using AndroidStandIn;
using FENDANIA.Client.Core;
using FENDANIA.Client.XamarinForms.Controls;
using FENDANIA.WMS.Client;
using Xamarin.Forms;
using Xunit;

namespace FENDANIA.Tests
{
    /// <summary>
    /// The WMS screens on the device, behind the licence, against the server stand-in's data file.
    /// </summary>
    [Collection("Device")]
    public class WmsScreensTests : DeviceTests
    {
        /// <summary>
        /// Behind the licence, the batch scanned on the Batches list and its start confirmed.
        /// </summary>
        private string OpenBatch(string number)
        {
            OpenBatchesList();
            device.Execute("scan " + number);
            return device.Execute("yes");
        }

        [Fact]
        public void BatchesListSwitchesItsFilterAndLoadsAgain()
        {
            var screen = OpenBatchesList("novak", "novak1");
            Assert.Contains("[1] Dávka:  DAV-001 Zákazník:  Stavebniny Novák Řádků:  2\n", screen);
            Assert.Contains("DAV-005", screen);
            screen = device.Execute("menu 4");
            Assert.Contains("menu 4: Moje\n", screen);
            Assert.Contains("[1]*Dávka:  DAV-005 Zákazník:  Dílna Jihlava Řádků:  1\n", screen);
            Assert.DoesNotContain("DAV-001", screen);
            screen = device.Execute("menu 4");
            Assert.Contains("menu 4: Otevřené\n", screen);
            Assert.Contains("DAV-001", screen);

            server.Warehouse.Batches[0].Customer = "Stavebniny Nový";
            Assert.Contains("Zákazník:  Stavebniny Nový ", device.Execute("menu 2"));
            server.Warehouse.Batches[0].Finished = true;
            Assert.DoesNotContain("DAV-001", device.Execute("pull"));
        }

        [Fact]
        public void ScannedOrTypedNumberNarrowsTheListAndAsksToStartTheBatch()
        {
            var screen = OpenBatchesList();
            Assert.Contains("== Dávky", screen);
            Assert.Contains("DAV-001", screen);
            screen = device.Execute("scan DAV-002");
            Assert.Contains("Zahájit dávku DAV-002 zákazníka Kovo Brno (2 řádků)?", screen);
            Assert.DoesNotContain("DAV-001", screen);
            device.Execute("no");
            var barCode = Control(screen, "Čárový kód");
            device.Execute("type " + barCode + " DAV-003");
            screen = device.Execute("enter " + barCode);
            Assert.Contains("Zahájit dávku DAV-003 zákazníka Hobby Market (1 řádků)?", screen);
            Assert.Contains("== Dávky", device.Execute("no"));
            device.Execute("enter " + barCode);
            Assert.Contains("== Vychystání dávky\n  DAV-003 Hobby Market\n", device.Execute("yes"));
        }

        [Fact]
        public void PickTaskPicksTheTappedOrScannedLine()
        {
            OpenBatch("DAV-001");
            var screen = device.Execute("tap 2");
            Assert.Contains("== Skladová položka\n[1] Šarže:   Expirace:   Množství:  200\n[2] Šarže:  M6-B Expirace:  2099-06-30 Množství:  50\n", screen);
            Assert.Contains("== Množství\n[1] Zboží: Matice M6 (disabled)\n[2] Množství: 10\n", device.Execute("tap 2"));
            Assert.Contains("== Cílové místo\n[1] Místo:  EXPEDICE-1\n", device.Execute("menu 1"));
            screen = device.Execute("tap 1");
            Assert.Contains("== Vychystání dávky\n  DAV-001 Stavebniny Novák\n  Matice M6: 10 ks → EXPEDICE-1\n", screen);
            Assert.Contains("Zboží:  Matice M6 Vychystat:  10 Vychystáno:  10\n", screen);
            Assert.Equal(40m, server.Warehouse.StockItems.Single(s => s.ID == "S7").Quantity);

            screen = device.Execute("scan 8591234000035");
            Assert.Contains("## Error: Dávka nemá nevychystaný řádek zboží s kódem 8591234000035. [OK]", screen);
            device.Execute("ok");
            screen = device.Execute("scan 8591234000011");
            Assert.Contains("== Zdrojové místo\n[1] Místo:  A-01-01 Zásoba:  120\n[2] Místo:  B-02-01 Zásoba:  40\n", screen);
        }

        [Fact]
        public void QuantityScreenKeepsItsLimitsAndBackPicksNothing()
        {
            OpenBatch("DAV-002");
            device.Execute("scan 8591234000035");
            var screen = device.Execute("tap 1");
            Assert.Contains("== Množství\n[1] Zboží: Lepidlo Herkules 250 g (disabled)\n[2] Množství: 5\n[3] MJ: ks (disabled)\n[4] Expirace: 2025-06-30 (disabled)\n"
                + "[5] Čárový kód: SER-LP-17 (disabled)\n[6] Šarže: LP-17 (disabled)\n[7] Sériové číslo:  (disabled)\nmenu 1: Další\n", screen);
            Assert.Equal(Color.Red, Host.Run(() => Descendants(device.TopPage).OfType<LabeledEntry>().Single(e => e.LabelText == "Expirace").LabelColor));
            Assert.Contains("menu 1: Další (disabled)", device.Execute("type 2 0"));
            device.Execute("type 2 6");
            Assert.Contains("[2] Množství: 6\n", device.Execute("type 2 31"));
            Assert.Contains("## Confirmation: Množství je větší než požadované. Pokračovat? [Yes / No]", device.Execute("menu 1"));
            Assert.Contains("== Množství", device.Execute("no"));
            screen = device.Execute("back");
            Assert.Contains("Zboží:  Lepidlo Herkules 250 g Vychystat:  5 Vychystáno:  0\n", screen);
            Assert.Equal(30m, server.Warehouse.StockItems.Single(s => s.ID == "S4").Quantity);

            device.Execute("scan 8591234000035");
            device.Execute("tap 1");
            device.Execute("type 2 6");
            device.Execute("menu 1");
            Assert.Contains("== Cílové místo", device.Execute("yes"));
        }

        [Fact]
        public void BatchIsFinishedOrGivenBack()
        {
            OpenBatch("DAV-001");
            Assert.Contains("## Confirmation: Přerušit dávku a vrátit ji?", device.Execute("back"));
            Assert.Contains("== Vychystání dávky", device.Execute("no"));
            Assert.Equal("skladnik", server.Warehouse.Batches[0].User);
            device.Execute("back");
            Assert.Contains("== Dávky", device.Execute("yes"));
            Assert.Equal("", server.Warehouse.Batches[0].User);

            device.Execute("scan DAV-003");
            device.Execute("yes");
            Assert.Contains("## Confirmation: Dokončit dávku?", device.Execute("menu 5"));
            var screen = device.Execute("yes");
            Assert.Contains("== Dávky", screen);
            Assert.DoesNotContain("DAV-003", screen);
            Assert.True(server.Warehouse.Batches[2].Finished);
        }

        [Fact]
        public void NewBatchIsMadeFromTheChosenOrder()
        {
            OpenBatchesList();
            var screen = device.Execute("menu 5");
            Assert.Contains("== Nová dávka\n[1] Objednávka:  OBJ-101 Zákazník:  Elektro Dvořák Řádků:  2\n", screen);
            Assert.Contains("## Information: Z objednávky OBJ-101 byla vytvořena dávka DAV-006. [OK]", device.Execute("tap 1"));
            Assert.Contains("== Dávky", device.Execute("ok"));
            Assert.Contains("[4] Dávka:  DAV-006 Zákazník:  Elektro Dvořák Řádků:  2\n", device.Execute("menu 2"));
        }

        [Fact]
        public void UserFunctionsShowStockAndBatches()
        {
            OpenBatch("DAV-001");
            var screen = device.Execute("menu 3");
            Assert.Contains("== Uživatelské funkce\n[1] Funkce:  Informace o zboží\n", screen);
            device.Execute("tap 1");
            screen = device.Execute("scan 8591234000035");
            Assert.Contains("== Informace o zboží\n  Lepidlo Herkules 250 g\n[1] Místo:  A-01-02 Množství:  30 Šarže:  LP-17 Expirace:  2025-06-30\n[2] Místo:  B-02-01 ", screen);
            device.Execute("back");
            Assert.Contains("## Error: Function StockItemCreate is not supported [OK]", device.Execute("tap 5"));
            Assert.Contains("== Uživatelské funkce", device.Execute("ok"));
            screen = device.Execute("tap 3");
            Assert.Contains("== Přehled dávek\n[1] Dávka:  DAV-001 Zákazník:  Stavebniny Novák Vychystáno:  0 Celkem:  20\n", screen);
            screen = device.Execute("menu 4");
            Assert.Contains("[1]*Dávka:  DAV-004 Zákazník:  Zahrady Praha Vychystáno:  6 Celkem:  6\n", screen);
            Assert.Contains("menu 4: Dokončené", screen);
        }

        [Fact]
        public void StockMoveMovesTheStock()
        {
            OpenBatchesList();
            device.Execute("menu 3");
            Assert.Contains("== Zdrojové místo", device.Execute("tap 4"));
            Assert.Contains("== Výběr zboží\n[1] Zboží:  Šroub M6x20 Zásoba:  120 MJ:  ks\n", device.Execute("scan A0101"));
            Assert.Contains("[2] Množství: 120\n", device.Execute("scan 8591234000011"));
            device.Execute("type 2 7");
            Assert.Contains("== Cílové místo\n[1] Místo:  A-01-02\n", device.Execute("menu 1"));
            Assert.Contains("== Uživatelské funkce", device.Execute("scan B0201"));
            device.Execute("tap 2");
            Assert.Contains("[1] Zboží:  Šroub M6x20 Množství:  113 Šarže:  CH-2024-01\n", device.Execute("scan A0101"));
            Assert.Contains("Šroub M6x20 Množství:  7 ", device.Execute("scan B0201"));
        }

        [Fact]
        public async System.Threading.Tasks.Task InvokeStepBranches()
        {
            OpenBatchesList();
            device.Execute("scan DAV-002");
            device.Execute("no");
            var list = App.Core.CurrentFunction;
            System.Threading.Tasks.Task<FunctionResult> Invoke(ParamList step, ParamList response = null) =>
                Host.Run(() => App.Core.InvokeStep(step, response ?? new ParamList(), list, null));

            var asked = Invoke(new ParamList { ["Confirmation"] = "Opravdu?", ["Invoke"] = "Function", ["Name"] = "BatchNew" });
            Assert.Contains("## Confirmation: Opravdu? [Yes / No]", device.Screen());
            Assert.Contains("== Dávky", device.Execute("no"));
            Assert.Equal(FunctionResult.Abort, await asked);
            await Assert.ThrowsAsync<NotImplementedException>(() => Invoke(new ParamList { ["Invoke"] = "Print" }));
            await Assert.ThrowsAsync<NullReferenceException>(() =>
                Invoke(new ParamList { ["Invoke"] = "Task", ["TaskData"] = "PickTask" }, new ParamList { ["PickTask"] = new ParamList() }));

            Assert.Equal(FunctionResult.None, await Invoke(new ParamList { ["FunctionResult"] = "4", ["ResetBarCode"] = "1", ["RefreshFunction"] = "1" }));
            Assert.Equal(FunctionResult.NoChange, list.FunctionResult);
            var screen = device.Screen();
            Assert.Contains("DAV-001", screen);
            Assert.Contains("[4] Čárový kód: \n", screen);
        }
    }
}
