/*
 * Wraps each input series as a TimeSeries that classifies its demand pattern and marks outliers.
 * It then fits a linear trend model whose covariates are chosen by BIC, and writes fitted values,
 * forecasts and normal-based intervals into a ForecastSeries. TimeSeriesContainer mirrors the node
 * structure of a BtsLearningCls, so reconciliation can walk node by node. Train must run before
 * Forecast, because Forecast reads the Coefficients, Active flags and Sigma left by the last Fit.
 * ModelInfo reads the chosen covariates and coefficients back and accepts only a LinearModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BeamCommon.IData;
using BeamTSL.BtsLearning;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearRegression;
using MathNet.Numerics.Statistics;

namespace BeamForecasting2
{
  public class TimeSeriesFilters {
    public static readonly TimeSeriesFilters EMPTY = new TimeSeriesFilters();
  }

  public class CovariatesFilters {
    public int From;

    public static CovariatesFilters Skip(int periods) {
      return new CovariatesFilters() { From = periods };
    }
  }

  public class ForecastSeries {
    public List<double> Fitted, Forecasted, LowerConfidence, UpperConfidence, MASE, MAE, MAPE;
  }

  public class TimeSeries {
    public TsCls Original;
    public object Model;
    public int First;
    public double[] Values;
    public List<CovariateCls> Covariates;
    public TsTypeEnum TsType;
    public int[] Outliers;
    /// <summary>
    /// Keyed by the reconciliation SeriesID, so each method keeps its own results for the same
    /// series.
    /// </summary>
    public Dictionary<int, ForecastSeries> Forecasts = new Dictionary<int, ForecastSeries>();

    public TimeSeries(TsCls original, int first) {
      Original = original;
      First = first;
      // Dropping the first periods shifts the indices, so Fit uses First + i as the period number
      // to keep covariate values aligned with the original series.
      Values = original.Values.Skip(first).ToArray();
      Covariates = original.Covariates;

      var nonZero = Values.Where(v => v != 0).ToArray();
      // Length over the nonzero count is the average gap between nonzero periods; for 12 periods
      // with 4 nonzero it is 3, which is not regular.
      bool regular = (double)Values.Length / nonZero.Length < 1.32;
      // Squared coefficient of variation of the nonzero values; for 19 tens and one 100 it is
      // 384.75 / 14.5² ≈ 1.83, so that series is erratic.
      bool steady = nonZero.PopulationVariance() / Math.Pow(nonZero.Mean(), 2) < 0.49;
      TsType = regular ? (steady ? TsTypeEnum.SMOOTH : TsTypeEnum.ERRATIC) : (steady ? TsTypeEnum.INTERMITTENT : TsTypeEnum.LUMPY);

      double mean = Values.Mean(), sd = Values.StandardDeviation();
      // Uses the sample deviation, and First is added back to give original period numbers; for
      // that spiked series 3·sd ≈ 60.4 and the spike differs from the mean by 85.5.
      Outliers = Enumerable.Range(0, Values.Length).Where(i => Math.Abs(Values[i] - mean) > 3 * sd).Select(i => first + i).ToArray();
    }

    public ForecastSeries GetForecast(int key) {
      // Creates the entry only once, so later calls return the same instance.
      Forecasts.TryAdd(key, new ForecastSeries());
      return Forecasts[key];
    }
  }

  public class TimeSeriesContainer {
    public BtsLearningCls Original;
    public List<List<TimeSeries>> Nodes;

    public TimeSeriesContainer(BtsLearningCls original, int firstPeriod) {
      Original = original;
      Nodes = original.Nodes.Select(n => n.TsList.Select(ts => new TimeSeries(ts, firstPeriod)).ToList()).ToList();
    }

    public IEnumerable<TimeSeries> GetAllSeries() {
      return Nodes.SelectMany(n => n);
    }

    public bool IsLine() {
      // True when every node except the last holds exactly one series.
      return Nodes.Take(Nodes.Count - 1).All(n => n.Count == 1);
    }
  }

  [Flags]
  public enum ModelWarnings : byte { None = 0, ShortSeries = 1 }

  public interface IModel {
    ModelWarnings Warnings { get; }
    void Forecast(TimeSeries ts, int horizon, double confidence, int from, ForecastSeries into);
  }

  [Serializable]
  public class LinearModel : IModel {
    public ModelWarnings Warnings { get; set; }
    public bool[] Active;
    public double[] Coefficients;
    public double Sigma;

    public static LinearModel Train(TimeSeries ts, int horizon, bool useCovariates) {
      var model = new LinearModel() { Active = new bool[ts.Covariates.Count] };
      // Below 3 points no regression is fitted; {4, 6} gives a flat forecast of 5 with Sigma √2.
      if (ts.Values.Length < 3) {
        model.Warnings = ModelWarnings.ShortSeries;
        model.Coefficients = new[] { ts.Values.Average(), 0 };
        model.Sigma = ts.Values.StandardDeviation();
        return model;
      }
      // Greedy forward selection in list order: each covariate is kept only if adding it lowers
      // the BIC.
      double best = model.Fit(ts);
      for (int c = 0; useCovariates && c < model.Active.Length; c++) {
        if (ts.Covariates[c].Values.Length >= ts.First + ts.Values.Length + horizon) {
          model.Active[c] = true;
          double bic = model.Fit(ts);
          // A failed fit returns NaN, which compares false, so that covariate is dropped.
          if (bic < best) {
            best = bic;
          } else {
            model.Active[c] = false;
          }
        }
      }
      // The last trial may have left coefficients for a rejected covariate, so the kept set is
      // refitted.
      model.Fit(ts);
      return model;
    }

    double Fit(TimeSeries ts) {
      // Each row is 1, the period number, then the active covariates' values at that period.
      var x = ts.Values.Select((v, i) => Row(ts, ts.First + i)).ToArray();
      int n = x.Length, k = x[0].Length;
      try {
        Coefficients = MultipleRegression.QR(x, ts.Values);
      } catch (Exception) {
        return double.NaN;
      }
      double sse = x.Select((r, i) => Math.Pow(ts.Values[i] - Predict(r), 2)).Sum();
      // Residual standard error over n − k degrees of freedom, floored at 1.
      Sigma = Math.Sqrt(sse / Math.Max(n - k, 1));
      return n * Math.Log(sse / n) + k * Math.Log(n);
    }

    double[] Row(TimeSeries ts, int t) {
      return new[] { 1.0, t }.Concat(ts.Covariates.Where((c, i) => Active[i]).Select(c => c.Values[t])).ToArray();
    }

    double Predict(double[] row) {
      return row.Zip(Coefficients, (a, b) => a * b).Sum();
    }

    public void Forecast(TimeSeries ts, int horizon, double confidence, int from, ForecastSeries into) {
      // For confidence 0.95 the z value is 1.96; the width is the same at every horizon step.
      double width = Normal.InvCDF(0, 1, 0.5 + confidence / 2) * Sigma;
      into.Fitted = ts.Values.Select((v, i) => Predict(Row(ts, ts.First + i))).ToList();
      into.Forecasted = Enumerable.Range(from, horizon).Select(t => Predict(Row(ts, t))).ToList();
      into.LowerConfidence = into.Forecasted.Select(f => f - width).ToList();
      into.UpperConfidence = into.Forecasted.Select(f => f + width).ToList();
    }
  }

  public static class ModelInfo {
    public static bool[] ActiveExternalCovariates(IModel model) {
      return ((LinearModel)model).Active;
    }

    public static string GetModelInfo(IModel model) {
      var m = (LinearModel)model;
      // The names follow the column order of Row, with covariates named by their list index.
      var terms = new[] { "intercept", "trend" }.Concat(Enumerable.Range(0, m.Active.Length).Where(i => m.Active[i]).Select(i => "covariate" + i));
      return string.Join(" ", terms.Zip(m.Coefficients, (a, b) => a + "=" + b.ToString("G6")));
    }
  }
}
