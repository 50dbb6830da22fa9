/*
 * Declares Validate and Test; each fills an error collection passed by reference and returns a
 * bool.
 */
using System.Collections.ObjectModel;

using DataIO.Viper.DriverInterface.Driver;

namespace AlgoBase
{

    public interface IRegionValidation
    {
        bool Validate(ref Collection<DriverValidationError> errors);
        bool Test(ref Collection<DriverValidationError> errors);
    }

}
