/*
 * Trains a LinearModel for every series in the container and forecasts each one. It can then
 * reconcile so that, at each horizon step, every node sums to a target node. SeriesID picks both
 * the ForecastSeries slot and the method: 0 leaves the forecasts as they are, 1 targets the first
 * node and 2 targets the last node.
 */
using System.Linq;
using BeamForecasting2;

namespace BeamHierarchical
{
  public interface IForecastHierarchical {
    int SeriesID { get; }
    void Train(TimeSeriesContainer container, int horizon, bool useCovariates);
    void Forecast(TimeSeriesContainer container, int horizon, double confidence, TimeSeriesFilters filters = null, CovariatesFilters covariates = null);
  }

  public class IndividualForecast : IForecastHierarchical {
    public virtual int SeriesID => 0;

    public void Train(TimeSeriesContainer container, int horizon, bool useCovariates) {
      foreach (TimeSeries ts in container.GetAllSeries()) {
        ts.Model = LinearModel.Train(ts, horizon, useCovariates);
      }
    }

    public void Forecast(TimeSeriesContainer container, int horizon, double confidence, TimeSeriesFilters filters = null, CovariatesFilters covariates = null) {
      // Without a filter, forecasting starts at the period right after the observed ones.
      int from = (covariates ?? CovariatesFilters.Skip(container.Original.PeriodsNrObserved)).From;
      foreach (TimeSeries ts in container.GetAllSeries()) {
        ((IModel)ts.Model).Forecast(ts, horizon, confidence, from, ts.GetForecast(SeriesID));
      }
      if (SeriesID == 0) {
        return;
      }
      var target = container.Nodes[SeriesID == 1 ? 0 : container.Nodes.Count - 1];
      for (int h = 0; h < horizon; h++) {
        double total = target.Sum(ts => ts.GetForecast(SeriesID).Forecasted[h]);
        foreach (var node in container.Nodes) {
          // Each node is scaled to the target's total, so the target itself gets a scale of 1;
          // with a target of 100 and a node summing to 80, a forecast of 40 rises by 10.
          double scale = total / node.Sum(ts => ts.GetForecast(SeriesID).Forecasted[h]);
          foreach (TimeSeries ts in node) {
            ForecastSeries fs = ts.GetForecast(SeriesID);
            double shift = fs.Forecasted[h] * (scale - 1);
            fs.Forecasted[h] += shift;
            // The bounds move by the same shift, which keeps the interval width unchanged.
            fs.LowerConfidence[h] += shift;
            fs.UpperConfidence[h] += shift;
          }
        }
      }
    }
  }

  public class TopDownForecast : IndividualForecast {
    public override int SeriesID => 1;
  }

  public class BottomUpForecast : IndividualForecast {
    public override int SeriesID => 2;
  }
}
