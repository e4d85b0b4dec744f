/*
 * xUnit tests that run BtsLearningGetObject end to end and check the results written back onto the
 * inputs. They cover trend forecasts, the short-series fallback, reuse of saved models,
 * reconciliation, output selection, covariate choice and classification.
 */
using System;
using System.IO;
using System.Linq;
using BeamCommon.IData;
using BeamTSE;
using BeamTSL.BtsLearning;
using Xunit;

public class BtsLearningTests {
  static double[] Periods(int n, Func<int, double> f) => Enumerable.Range(0, n).Select(f).ToArray();

  static BtsLearningCls Input(int reconciliation, params TsCls[][] nodes) {
    // Every helper run uses 12 observed and 3 forecast periods, and the run must report success.
    var input = new BtsLearningCls() { ReconciliationNodeID = reconciliation, PeriodsNrObserved = 12, PeriodsNrForecast = 3 };
    foreach (var node in nodes) {
      input.Nodes.Add(new NodeCls() { ConfidencePct = 95, TsList = node.ToList() });
    }
    Assert.True(BtsLearningClass.BtsLearningGetObject(input).Succeeded);
    return input;
  }

  static TsCls Trend() => new TsCls() { Values = Periods(12, i => 5 + 2 * i + (i % 2 == 0 ? 0.3 : -0.3)) };

  [Fact]
  public void TrainsAndForecastsOnTheTrend() {
    TsCls ts = Trend(), shortTs = new TsCls() { Values = new double[] { 4, 6 } };
    Input(0, new[] { ts, shortTs });
    for (int h = 0; h < 3; h++) {
      Assert.Equal(5 + 2 * (12 + h), ts.ForecastValues[h], 0);
      Assert.True(ts.IntervalLowerValues[h] < ts.ForecastValues[h] && ts.ForecastValues[h] < ts.IntervalUpperValues[h]);
    }
    Assert.InRange(ts.MAE[0], 0.2, 0.4);
    Assert.InRange(ts.MAPE[0], 0.5, 5);
    Assert.InRange(ts.MASE[0], 0.1, 0.2);
    Assert.StartsWith("intercept=", ts.ModelInfo);
    Assert.Equal(0, ts.Warnings);
    // With two values the short-series path sets the ShortSeries flag and forecasts the mean of 5.
    Assert.Equal(1, shortTs.Warnings);
    Assert.Equal(new[] { 5.0, 5, 5 }, shortTs.ForecastValues);
  }

  [Theory]
  [InlineData("models.bin")]
  [InlineData(null)]
  public void SavedModelsForecastAgainWithoutTraining(string file) {
    var ts = Trend();
    var input = Input(0, new[] { ts });
    input.ModelSerializationPathFileName = file;
    BtsLearningClass.BtsLearningGetObject(input);
    var trained = ts.ForecastValues;
    // With a file the models are written there; without one they are stored on each series as
    // ModelParams.
    Assert.Equal(file == null, ts.ModelParams != null);
    Assert.Equal(file != null, File.Exists("models.bin"));

    // Negated values with ForecastUpdate still give the old forecasts, so the saved models are
    // reused rather than retrained.
    ts.Values = ts.Values.Select(v => -v).ToArray();
    input.ForecastUpdate = true;
    BtsLearningClass.BtsLearningGetObject(input);
    Assert.Equal(trained, ts.ForecastValues);
    input.Nodes[0].TsList.Add(Trend());
    // With the file holding one model, a second series makes reading run past its end.
    if (file != null) Assert.Throws<EndOfStreamException>(() => BtsLearningClass.BtsLearningGetObject(input));
    File.Delete("models.bin");
  }

  /// <summary>
  /// The top series is not the exact sum of the bottom pair, so reconciliation has to move some
  /// forecasts.
  /// </summary>
  static TsCls[][] Hierarchy() => new[] {
    new[] { new TsCls() { Values = Periods(12, i => 50 + 3 * i + i % 3) } },
    new[] { Trend(), new TsCls() { Values = Periods(12, i => 20 + i % 4) } }
  };

  [Theory]
  [InlineData(1, 0)]
  [InlineData(2, 1)]
  public void ReconcilesTheNodes(int reconciliation, int keptNode) {
    var own = Input(0, Hierarchy());
    var rec = Input(reconciliation, Hierarchy());
    for (int h = 0; h < 3; h++) {
      Assert.Equal(rec.Nodes[0].TsList[0].ForecastValues[h], rec.Nodes[1].TsList.Sum(ts => ts.ForecastValues[h]), 9);
    }
    Assert.Equal(own.Nodes[keptNode].TsList[0].ForecastValues, rec.Nodes[keptNode].TsList[0].ForecastValues);
    TsCls moved = rec.Nodes[1 - keptNode].TsList[0], before = own.Nodes[1 - keptNode].TsList[0];
    Assert.NotEqual(before.ForecastValues[0], moved.ForecastValues[0]);
    // The half-width stays the same because the bounds shift along with the forecast.
    Assert.Equal(before.IntervalUpperValues[0] - before.ForecastValues[0], moved.IntervalUpperValues[0] - moved.ForecastValues[0], 9);
  }

  [Fact]
  public void WritesOnlyTheEnabledOutputs() {
    var ts = Trend();
    // Only MASE is enabled, yet the forecast values are still written.
    var input = new BtsLearningCls() { PeriodsNrObserved = 12, PeriodsNrForecast = 3, EnabledOutputs = { BeamWriteToEnum.MASE } };
    input.Nodes.Add(new NodeCls() { TsList = { ts } });
    BtsLearningClass.BtsLearningGetObject(input);
    Assert.Equal(ts.MASE[0], ts.MASEoverall);
    Assert.Equal(3, ts.ForecastValues.Length);
    Assert.True(ts.IntervalLowerValues == null && ts.IntervalUpperValues == null && ts.MAE == null && ts.MAPE == null);
    Assert.True(ts.ModelInfo == null && ts.Outliers == null);
  }

  [Fact]
  public void ChoosesTheCovariatesThatDriveASeries() {
    // The driver switches to 0, 20, 0 in the forecast periods, so the forecast step is 1 + 3·20 =
    // 61; noise is expected to be rejected by BIC.
    var driver = new CovariateCls() { MasterID = 7, ID = 70, Values = Periods(15, i => i < 12 ? i * i % 5 : 20 * (i % 2)) };
    var noise = new CovariateCls() { MasterID = 8, ID = 80, Values = Periods(15, i => i * 7 % 3) };
    var ts = new TsCls() { Values = Periods(12, i => 10 + i + 3 * driver.Values[i] + (i % 2 == 0 ? 0.3 : -0.3)), Covariates = { driver, noise } };
    var input = Input(0, new[] { ts, Trend() });
    Assert.Equal(new short[] { 7 }, ts.CovariatesID.Keys);
    Assert.Equal(70, ts.CovariatesID[7]);
    Assert.Equal(61, ts.ForecastValues[1] - ts.ForecastValues[0], 0);
    // One of the node's two series uses MasterID 7.
    Assert.Equal(0.5, input.Nodes[0].CovariateUsage[7]);
  }

  [Fact]
  public void ClassifiesSeriesAndMarksOutliers() {
    TsCls smooth = new TsCls() { Values = Periods(12, i => 10) },
      intermittent = new TsCls() { Values = Periods(12, i => i % 3 == 2 ? 5 : 0) },
      spiked = new TsCls() { Values = Periods(20, i => i == 9 ? 100 : 10) };
    var input = Input(0, new[] { smooth, intermittent, spiked });
    // The constant series is smooth; a nonzero value in every third period gives a gap of 3 with
    // steady values, so that series is intermittent.
    Assert.Equal(new[] { TsTypeEnum.SMOOTH, TsTypeEnum.INTERMITTENT, TsTypeEnum.ERRATIC }, input.Nodes[0].TsList.Select(ts => ts.TStype));
    Assert.Equal(1 / 3.0, input.Nodes[0].SmoothPct);
    Assert.Equal(new[] { 9 }, spiked.Outliers);
    Assert.Empty(smooth.Outliers);
    // A constant series yields a NaN MASEoverall, while the intermittent zeros still leave a
    // finite first MAPE.
    Assert.True(double.IsNaN(smooth.MASEoverall) && double.IsFinite(intermittent.MAPE[0]));
  }
}
