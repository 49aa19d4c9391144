/*
 * Checks that one Evaluation, built from a generated globals type, reads each record it is given
 * afresh, and how context variables reach the globals. Each theory row pairs a globals type and an
 * expression with two records of the matching model and the results they should give. The fact
 * covers copying a named variable, keeping it when a later context lacks it, and the
 * unknown-variable case.
 */
using EvaluatorExample;
using Gemstone.Timeseries.Model;
using GrafanaAdapters.Model.Database;
using openHistorian.Model;
using openHistorian.WebUI.Controllers;

namespace Tests.Evaluators;

public class EvaluatorTests
{
    /// <summary>
    /// Kept in a field because both a theory row and the unknown-variable check use the
    /// device-status globals.
    /// </summary>
    private static readonly Type s_deviceStatusGlobals = typeof(Evaluator3DF09493873E91E772A56AAA120F4344AEAB239019A2EC882422CBB3697C4506.Globals);

    /// <summary>
    /// Each row holds a globals type, an expression, a first record and its result, then a second
    /// record and its result. Results are compared as boxed objects, so their types must match too.
    /// "Instance.LoadOrder + 1" gives the int 2 for LoadOrder 1 and 6 for LoadOrder 5, not a long
    /// or a double.
    /// </summary>
    public static TheoryData<Type, string, object, object, object, object> Records => new()
    {
        { typeof(EvaluatorC1C82695F0286FFEFE775770C27B51C90D97CA35AF458B0658B8AC4E719D6CEB.Globals), "Instance.AdapterName", new CustomActionAdapter { AdapterName = "A" }, "A", new CustomActionAdapter { AdapterName = "B" }, "B" },
        { typeof(Evaluator3BE2527E0CDA1636BFA2CC4E89AEFD3CD5A54A5683636D33EFD4D5D68D291506.Globals), "Instance.Acronym", new Historian { Acronym = "PPA" }, "PPA", new Historian { Acronym = "STAT" }, "STAT" },
        { typeof(EvaluatorB16FF5215E509D3EA111F6CBE5696AC857EC84A9924D77BAEB6996D59E936E35.Globals), "Instance.Name", new VendorDeviceDetail { Name = "421" }, "421", new VendorDeviceDetail { Name = "487" }, "487" },
        { typeof(Evaluator21F2F0995843C28273CBFE02B2E15E790A5FC826CFF6EAE1CD2907D7CE6ADA60.Globals), "Instance.LoadOrder + 1", new Historian { LoadOrder = 1 }, 2, new Historian { LoadOrder = 5 }, 6 },
        { typeof(EvaluatorF01440C62892DD0077F37B97C9031630F36FD1227ADE661A2DBB1D424C8EB9D1.Globals), "Instance.Enabled", new AuthenticationProvider { Enabled = true }, true, new AuthenticationProvider(), false },
        { s_deviceStatusGlobals, "Instance.ID", new DeviceStatus { ID = 1 }, 1, new DeviceStatus { ID = 2 }, 2 },
        { typeof(Evaluator078834E72A0B3693E94768EF8BE85E5123294A582A1F3D0A7A47BEB85FB95326.Globals), "Instance.DeviceAcronym", new MeasurementDetail { DeviceAcronym = "PMU1" }, "PMU1", new MeasurementDetail { DeviceAcronym = "PMU2" }, "PMU2" }
    };

    [Theory]
    [MemberData(nameof(Records))]
    public void EachGlobalsRefreshesItsFieldsFromEachRecord(Type globalsType, string expression, object first, object firstResult, object second, object secondResult)
    {
        // A single Evaluation serves both records, so a pass shows Instance is refreshed on every
        // call rather than fixed at the first record.
        Evaluation evaluation = new(globalsType, expression);

        Assert.Equal(firstResult, evaluation.Func(new RecordContext(first)));
        Assert.Equal(secondResult, evaluation.Func(new RecordContext(second)));
        // Going back to the first record through Action, after the second record went through
        // Func, shows the action path also refreshes Instance and gives the same value.
        Assert.Equal(firstResult, evaluation.Action(new RecordContext(first)));
    }

    [Fact]
    public void ContextVariablesAreCopiedAndAMissingOneKeepsItsValue()
    {
        // The third argument names "Global" as a variable the evaluation takes from a context's
        // Variables.
        Evaluation evaluation = new(typeof(Evaluator3BE2527E0CDA1636BFA2CC4E89AEFD3CD5A54A5683636D33EFD4D5D68D291506.Globals), "Global.NominalFrequency", "Global");
        RecordContext first = new(new Historian());
        first.Variables["Global"] = new GlobalSettings { NominalFrequency = 50 };

        Assert.Equal(50.0, evaluation.Func(first));
        // The second context sets no "Global", yet the result is still 50.0, so a value copied in
        // by an earlier context stays in the globals. The int 50 given to NominalFrequency comes
        // back as a double.
        Assert.Equal(50.0, evaluation.Func(new RecordContext(new Historian())));

        // A variable with no field of its name throws, except in the device-status globals, which skip it.
        RecordContext unknown = new(new Historian());
        // The expression "1" reads nothing, so any throw can only come from the variable being
        // copied.
        unknown.Variables["NoSuchField"] = 1;
        Assert.ThrowsAny<Exception>(() => new Evaluation(typeof(Evaluator3BE2527E0CDA1636BFA2CC4E89AEFD3CD5A54A5683636D33EFD4D5D68D291506.Globals), "1", "NoSuchField").Func(unknown));

        RecordContext device = new(new DeviceStatus { ID = 3 });
        device.Variables["NoSuchField"] = 1;
        // The same unknown variable on the device-status globals is skipped, and the record's ID,
        // 3, comes back.
        Assert.Equal(3, new Evaluation(s_deviceStatusGlobals, "Instance.ID", "NoSuchField").Func(device));
    }
}
