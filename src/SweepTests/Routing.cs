/*
 * Sets the signal routing of a PCV20_BOX: Route selects the input and then the output from the
 * user settings, and Off switches both off in the same order. Each returns false at the first step
 * that fails, leaving the output untouched.
 */
using System;
using System.Threading.Tasks;
using TestRig2.TRM_Modules;

namespace TestRig2.SweepTests
{
    internal class Routing
    {
        private PCV20_BOX? pcv20interface;
        /// <summary>
        /// With this constructor the box stays null, and Route or Off then throw
        /// NullReferenceException.
        /// </summary>
        public Routing()
        {

        }
        public Routing(PCV20_BOX pcv20_box) : this()
        {
            pcv20interface = pcv20_box;
        }
        internal async Task<bool> Route(UserSettings settings)
        {
            InputSignalType inputSelection = settings.Input;
            BasicSignalType outputSelection = settings.Output;     

            if (!await pcv20interface.SetInput(inputSelection)) return false;
            if (!await pcv20interface.SetOutput(outputSelection)) return false;
            return true;            
        }

        internal async Task<bool> Off()
        {
            if (!await pcv20interface.SetInputOff()) return false;
            if (!await pcv20interface.SetOutputOff()) return false;
            return true;
        }
    }
}
