/*
 * Checks CEstimateVariable equality. Two variables with the same description, type and value are
 * equal through ==, != and Equals, and a different type makes them unequal. Null and a string are
 * never equal to a variable. The HashSet relies on the same equality and hash code, so it rejects
 * a second default-constructed variable and an equal copy while still taking the pressure
 * variable.
 */
using System.Collections.Generic;
using BelneLia.Hydraulics.PropertyUtilities;
using BelneLia.Hydraulics.SSNetworkSolver;
using Xunit;

namespace SSNetworkSolver.Tests
{
    public class EstimateVariableTests
    {
        private static CEstimateVariable Variable(CEstimateVariable.VarType type, double value)
        {
            return new CEstimateVariable { Description = "Port 0", Type = type, Variable = new RealValue(value) };
        }

        [Fact]
        public void VariablesAreEqualByDescriptionPortTypeAndValue()
        {
            var flow = Variable(CEstimateVariable.VarType.MassFlow, 1.0);
            var sameFlow = Variable(CEstimateVariable.VarType.MassFlow, 1.0);
            var pressure = Variable(CEstimateVariable.VarType.Pressure, 1.0);
            Assert.True(flow == sameFlow && !(flow != sameFlow));
            Assert.True(flow != pressure && !(flow == pressure));
            Assert.True(flow != null && !(flow == null) && !flow.Equals(null) && !flow.Equals("Port 0"));

            var set = new HashSet<CEstimateVariable> { new CEstimateVariable(), flow };
            Assert.False(set.Add(new CEstimateVariable()));
            Assert.False(set.Add(sameFlow));
            Assert.True(set.Add(pressure));
        }
    }
}
