/*
 * Builds a two-level hierarchy with a total series over its two parts, runs BtsLearningGetObject
 * on it and prints each node's and each series' results, which are written back onto the same
 * input objects.
 */
using System;
using System.Linq;
using BeamTSE;
using BeamTSL.BtsLearning;

// The driver needs values for the 10 observed periods plus the 3 forecast periods, since
// LinearModel.Train only tries a covariate whose values reach past the last forecast period.
var driver = new CovariateCls() { MasterID = 7, ID = 70, Values = new double[] { 1, 3, 2, 5, 4, 6, 5, 8, 7, 9, 12, 11, 14 } };
var part1 = new TsCls() { Values = new double[] { 12, 17, 15, 22, 20, 25, 23, 30, 28, 31 } };
part1.Covariates.Add(driver);
var part2 = new TsCls() { Values = new double[] { 20, 21, 23, 22, 24, 25, 27, 26, 28, 29 } };
// Zip adds the parts period by period, so before forecasting the top node equals the sum of the
// bottom node; both parts have 10 values.
var total = new TsCls() { Values = part1.Values.Zip(part2.Values, (a, b) => a + b).ToArray() };

var input = new BtsLearningCls() { ReconciliationNodeID = 2, PeriodsNrObserved = 10, PeriodsNrForecast = 3 };
input.Nodes.Add(new NodeCls() { ConfidencePct = 95, TsList = { total } });
input.Nodes.Add(new NodeCls() { ConfidencePct = 95, TsList = { part1, part2 } });
Console.WriteLine("Succeeded: " + BtsLearningClass.BtsLearningGetObject(input).Succeeded);

// The index is shifted by one so the printed node numbers start at 1.
foreach (var (node, n) in input.Nodes.Select((node, n) => (node, n + 1))) {
  Console.WriteLine($"Node {n}: SmoothPct {node.SmoothPct}, CovariateUsage [{string.Join(", ", node.CovariateUsage)}]");
  foreach (TsCls ts in node.TsList) {
    Console.WriteLine($"  forecast {string.Join(" ", ts.ForecastValues.Select(v => v.ToString("F2")))}");
    Console.WriteLine($"  interval {string.Join(" ", ts.IntervalLowerValues.Zip(ts.IntervalUpperValues, (a, b) => $"[{a:F2}, {b:F2}]"))}");
    Console.WriteLine($"  MASE {ts.MASEoverall:F3}, TStype {ts.TStype}, ModelInfo {ts.ModelInfo}, CovariatesID [{string.Join(", ", ts.CovariatesID.Keys)}]");
  }
}
