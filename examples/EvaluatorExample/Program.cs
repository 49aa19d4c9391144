// Example of the expression evaluator's part: for a record of each of the seven models, an expression
// compiled against that model's generated globals is run through ExecuteFunc and ExecuteAction.

using GrafanaAdapters.Model.Database;
using openHistorian.Model;
using openHistorian.WebUI.Controllers;

namespace EvaluatorExample;

/// <summary>
/// Each call to Show stands alone: it builds a new Evaluation from a globals type and an
/// expression, wraps one model record in a RecordContext, and prints what Func and Action return
/// for that context. No evaluator state carries from one line of output to the next. Historian is
/// used twice, with two different globals types, so a record type does not fix which globals an
/// expression is compiled against.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Show(typeof(EvaluatorC1C82695F0286FFEFE775770C27B51C90D97CA35AF458B0658B8AC4E719D6CEB.Globals), "Instance.AdapterName + \" runs \" + Instance.TypeName",
            new CustomActionAdapter { AdapterName = "ISLANDING", TypeName = "IslandingAdapter.IslandingDetection" });
        Show(typeof(Evaluator3BE2527E0CDA1636BFA2CC4E89AEFD3CD5A54A5683636D33EFD4D5D68D291506.Globals), "Instance.Acronym.ToLower()",
            new Historian { Acronym = "PPA" });
        Show(typeof(EvaluatorB16FF5215E509D3EA111F6CBE5696AC857EC84A9924D77BAEB6996D59E936E35.Globals), "Instance.VendorAcronym + \" \" + Instance.Name",
            new VendorDeviceDetail { VendorAcronym = "SEL", Name = "421" });
        Show(typeof(Evaluator21F2F0995843C28273CBFE02B2E15E790A5FC826CFF6EAE1CD2907D7CE6ADA60.Globals), "Instance.LoadOrder * 10",
            new Historian { LoadOrder = 3 });
        Show(typeof(EvaluatorF01440C62892DD0077F37B97C9031630F36FD1227ADE661A2DBB1D424C8EB9D1.Globals), "Instance.Enabled ? Instance.Name : \"disabled\"",
            new AuthenticationProvider { Name = "LDAP", Enabled = true });
        Show(typeof(Evaluator3DF09493873E91E772A56AAA120F4344AEAB239019A2EC882422CBB3697C4506.Globals), "$\"{Instance.ID}:{Instance.Name}\"",
            new DeviceStatus { ID = 7, Name = "PMU7" });
        Show(typeof(Evaluator078834E72A0B3693E94768EF8BE85E5123294A582A1F3D0A7A47BEB85FB95326.Globals), "Instance.DeviceAcronym + \"-\" + Instance.SignalTypeSuffix",
            new MeasurementDetail { DeviceAcronym = "PMU1", SignalTypeSuffix = "FQ" });
    }

    /// <summary>
    /// globalsType must be the Globals of an evaluator whose Instance has the record's type,
    /// because the expressions read that record's own properties, such as Acronym or LoadOrder.
    /// </summary>
    private static void Show(Type globalsType, string expression, object record)
    {
        Evaluation evaluation = new(globalsType, expression);
        RecordContext context = new(record);
        // The record's type name fills a 22-character, left-aligned column. The interpolation
        // holes run left to right, so Func is called before Action, and both use the same context.
        // For example, LoadOrder = 3 with "Instance.LoadOrder * 10" prints 30 twice.
        Console.WriteLine($"{record.GetType().Name,-22} {expression} => ExecuteFunc: {evaluation.Func(context)}, ExecuteAction: {evaluation.Action(context)}");
    }
}
