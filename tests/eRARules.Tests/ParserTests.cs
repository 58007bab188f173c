using System;
using System.IO;
using System.Xml;
using cyviRix.Framework.eRARules.Parser;
using Xunit;

namespace eRARules.Tests
{
	public class ParserTests
	{
		static readonly string Sample = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "sample.835"));

		[Fact]
		public void Parse835GivesLoopsAndSegments()
		{
			XmlDocument doc = new ERAParser(Sample).ParseMessage();
			string V(string xpath) => doc.SelectSingleNode("/ISA/loopGS/loopHeader/" + xpath).InnerText;

			Assert.Equal("ACMEHP", doc.DocumentElement.GetAttribute("SenderID"));
			Assert.Equal("CHK1001", V("TRN/TRN.2"));
			Assert.Equal("ACME HEALTH PLAN", V("loop1000A/N1/N1.2"));
			Assert.Equal("12345", V("loop1000A/REF/REF.2"));
			Assert.Equal(2, doc.SelectNodes("//loop2000/loop2100").Count);
			Assert.Equal(2, doc.SelectNodes("//loop2100[CLP/CLP.1='SB1001']/loop2110").Count);
			Assert.Equal("85025", V("loop2000/loop2100[1]/loop2110[2]/SVC/SVC.1/SVC.1.2"));
			Assert.Equal("PR", V("loop2000/loop2100[1]/loop2110[1]/CAS[2]/CAS.1"));
			Assert.Equal("ROE", V("loop2000/loop2100[CLP/CLP.1='SB1002']/NM1/NM1.3"));
			Assert.Equal("10", V("loop2000/loop2100[2]/CAS/CAS.3"));
			Assert.Equal("0001", V("SE/SE.2"));
		}

		[Fact]
		public void MessageNotAn835Throws()
		{
			string msg837 = Sample.Substring(0, 106) + "GS*HC*ACMEHP*SUNRISECLINIC*20261105*1200*101*X*005010X222A1~ST*837*0001~BHT*0019*00*1*20261105*1200*CH~SE*3*0001~GE*1*101~IEA*1*000000101~";
			var ex = Assert.Throws<Exception>(() => new ERAParser(msg837).ParseMessage());
			Assert.StartsWith("Parser error at segment number (2):BHT", ex.Message);
		}
	}
}
