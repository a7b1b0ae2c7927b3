/*
 * Serves localized caption strings to the UI through one shared instance, Default, whose read-only
 * properties each pass a key to the private Get helper, which forwards it to
 * Messages.Localization.GetString. Nothing is cached, so every property read returns whatever that
 * lookup yields at that moment. Bindings do not re-read on their own, though: after anything that
 * changes what the lookup returns, InvalidateAll must be called. It raises PropertyChanged with an
 * empty name, telling listeners that every property may have changed, and they then call the
 * getters again.
 */
using System.Resources;

namespace JalvaTo.Tools
{
    /// <summary>
    /// Implements INotifyPropertyChanged only to support InvalidateAll; no property raises a change
    /// for itself, since none has a setter or backing field. The constructor is the implicit public
    /// one, so other code could create more instances, but InvalidateAll on Default refreshes only
    /// listeners attached to Default, and any separate instance would need its own call. Adding a
    /// caption means adding a new expression-bodied getter here plus a resource entry whose key
    /// equals the literal passed to Get.
    /// </summary>
    public class Captions : System.ComponentModel.INotifyPropertyChanged
    {
        // Provide centralized access to captions.
        public static Captions Default { get; } = new Captions();

        // helper to keep XAML/code clean
        private static string Get(string key) => Messages.Localization.GetString(key);

        /// <summary>
        /// Each getter below calls Get with a literal identical to its own property name. Bindings
        /// and code refer to the property name, while the lookup sees only the literal, so the two
        /// are matched by hand. Renaming a property without its literal keeps the old key, and
        /// changing the literal alone points the caption at another entry. Whatever GetString
        /// returns for a key, including one with no entry, is handed back unchanged.
        /// </summary>
        public string LBL0000 => Get("LBL0000");
        public string LBL0001 => Get("LBL0001");
        public string LBL0002 => Get("LBL0002");
        public string LBL0003 => Get("LBL0003");
        public string LBL0004 => Get("LBL0004");
        public string LBL0005 => Get("LBL0005");
        public string LBL0006 => Get("LBL0006");
        public string LBL0007 => Get("LBL0007");
        public string LBL0008 => Get("LBL0008");
        public string LBL0009 => Get("LBL0009");
        public string LBL0010 => Get("LBL0010");
        public string LBL0011 => Get("LBL0011");
        public string LBL0012 => Get("LBL0012");
        public string LBL0013 => Get("LBL0013");
        public string LBL0014 => Get("LBL0014");
        public string LBL0015 => Get("LBL0015");
        public string LBL0016 => Get("LBL0016");
        public string LBL0017 => Get("LBL0017");
        public string LBL0018 => Get("LBL0018");
        public string LBL0019 => Get("LBL0019");
        public string LBL0020 => Get("LBL0020");
        public string LBL0021 => Get("LBL0021");
        public string LBL0022 => Get("LBL0022");
        public string LBL0023 => Get("LBL0023");
        public string LBL0024 => Get("LBL0024");
        public string LBL0025 => Get("LBL0025");
        public string LBL0026 => Get("LBL0026");
        public string LBL0027 => Get("LBL0027");
        public string LBL0028 => Get("LBL0028");
        public string LBL0029 => Get("LBL0029");
        /// <summary>
        /// This run jumps from 0029 to 0101; names in between are not declared, so a binding path
        /// such as LBL0050 finds no member on this class.
        /// </summary>
        public string LBL0101 => Get("LBL0101");
        public string LBL0102 => Get("LBL0102");
        public string LBL0103 => Get("LBL0103");
        public string LBL0104 => Get("LBL0104");
        public string LBL0105 => Get("LBL0105");
        public string LBL0106 => Get("LBL0106");
        public string LBL0107 => Get("LBL0107");
        public string LBL0108 => Get("LBL0108");
        public string LBL0109 => Get("LBL0109");
        public string LBL0110 => Get("LBL0110");
        public string LBL0111 => Get("LBL0111");
        public string LBL0112 => Get("LBL0112");
        public string LBL0113 => Get("LBL0113");
        public string LBL0114 => Get("LBL0114");
        public string LBL0115 => Get("LBL0115");
        public string LBL0116 => Get("LBL0116");
        public string LBL0117 => Get("LBL0117");
        public string LBL0118 => Get("LBL0118");
        public string LBL0119 => Get("LBL0119");
        public string LBL0120 => Get("LBL0120");
        public string LBL0121 => Get("LBL0121");
        public string LBL0122 => Get("LBL0122");
        public string LBL0123 => Get("LBL0123");
        public string LBL0124 => Get("LBL0124");
        public string LBL0125 => Get("LBL0125");
        public string LBL0126 => Get("LBL0126");
        public string LBL0127 => Get("LBL0127");
        public string LBL0128 => Get("LBL0128");
        public string LBL0129 => Get("LBL0129");
        public string LBL0130 => Get("LBL0130");
        public string LBL0131 => Get("LBL0131");
        public string LBL0132 => Get("LBL0132");
        public string LBL0133 => Get("LBL0133");
        public string LBL0134 => Get("LBL0134");
        public string LBL0135 => Get("LBL0135");
        public string LBL0136 => Get("LBL0136");
        public string LBL0137 => Get("LBL0137");
        public string LBL0138 => Get("LBL0138");
        public string LBL0139 => Get("LBL0139");
        public string LBL0140 => Get("LBL0140");
        public string LBL0141 => Get("LBL0141");
        public string LBL0142 => Get("LBL0142");
        public string LBL0143 => Get("LBL0143");
        public string LBL0144 => Get("LBL0144");
        public string LBL0145 => Get("LBL0145");
        public string LBL0146 => Get("LBL0146");
        public string LBL0147 => Get("LBL0147");
        /// <summary>
        /// 0148 through 0153 and 0159 through 0161 have no properties; the declared members resume
        /// at 0154 and 0162.
        /// </summary>
        public string LBL0154 => Get("LBL0154");
        public string LBL0155 => Get("LBL0155");
        public string LBL0156 => Get("LBL0156");
        public string LBL0157 => Get("LBL0157");
        public string LBL0158 => Get("LBL0158");
        public string LBL0162 => Get("LBL0162");
        public string LBL0163 => Get("LBL0163");
        public string LBL0164 => Get("LBL0164");


        /// <summary>
        /// Blank lines group the members by leading digits only for reading; they change nothing at
        /// compile time or at run time.
        /// </summary>
        public string LBL0200 => Get("LBL0200");
        public string LBL0201 => Get("LBL0201");
        public string LBL0202 => Get("LBL0202");
        public string LBL0203 => Get("LBL0203");
        public string LBL0204 => Get("LBL0204");
        public string LBL0205 => Get("LBL0205");
        public string LBL0206 => Get("LBL0206");
        public string LBL0207 => Get("LBL0207");
        public string LBL0208 => Get("LBL0208");
        public string LBL0209 => Get("LBL0209");
        public string LBL0210 => Get("LBL0210");
        public string LBL0211 => Get("LBL0211");
        public string LBL0212 => Get("LBL0212");
        public string LBL0213 => Get("LBL0213");
        public string LBL0214 => Get("LBL0214");
        public string LBL0215 => Get("LBL0215");
        public string LBL0216 => Get("LBL0216");
        public string LBL0217 => Get("LBL0217");
        public string LBL0218 => Get("LBL0218");
        public string LBL0219 => Get("LBL0219");
        public string LBL0220 => Get("LBL0220");
        public string LBL0221 => Get("LBL0221");
        public string LBL0222 => Get("LBL0222");
        public string LBL0223 => Get("LBL0223");
        public string LBL0224 => Get("LBL0224");
        public string LBL0225 => Get("LBL0225");
        public string LBL0226 => Get("LBL0226");
        public string LBL0227 => Get("LBL0227");
        public string LBL0228 => Get("LBL0228");
        public string LBL0229 => Get("LBL0229");
        public string LBL0230 => Get("LBL0230");
        public string LBL0231 => Get("LBL0231");
        public string LBL0232 => Get("LBL0232");
        public string LBL0233 => Get("LBL0233");
        public string LBL0234 => Get("LBL0234");
        /// <summary>
        /// 0235 and 0238 are skipped here. Each property costs a lookup only when it is read, so
        /// gaps and extra members add no work at start-up.
        /// </summary>
        public string LBL0236 => Get("LBL0236");
        public string LBL0237 => Get("LBL0237");
        public string LBL0239 => Get("LBL0239");
        public string LBL0240 => Get("LBL0240");
        public string LBL0241 => Get("LBL0241");
        public string LBL0242 => Get("LBL0242");
        public string LBL0243 => Get("LBL0243");
        /// <summary>
        /// LBL0245 is declared before LBL0244. Member order has no effect on lookup or binding,
        /// because each getter names its key explicitly and bindings find properties by name.
        /// </summary>
        public string LBL0245 => Get("LBL0245");
        public string LBL0244 => Get("LBL0244");
        public string LBL0246 => Get("LBL0246");
        public string LBL0247 => Get("LBL0247");
        public string LBL0248 => Get("LBL0248");
        public string LBL0249 => Get("LBL0249");
        public string LBL0250 => Get("LBL0250");
        public string LBL0251 => Get("LBL0251");
        public string LBL0252 => Get("LBL0252");
        public string LBL0253 => Get("LBL0253");
        public string LBL0254 => Get("LBL0254");
        public string LBL0255 => Get("LBL0255");
        public string LBL0256 => Get("LBL0256");
        public string LBL0257 => Get("LBL0257");
        public string LBL0258 => Get("LBL0258");
        public string LBL0259 => Get("LBL0259");
        public string LBL0260 => Get("LBL0260");
        public string LBL0261 => Get("LBL0261");
        public string LBL0262 => Get("LBL0262");
        public string LBL0263 => Get("LBL0263");
        public string LBL0264 => Get("LBL0264");
        /// <summary>
        /// After 0264 this run continues at 0273. The keys 0265 to 0272 and 0275 to 0284 are
        /// declared further down, among the 9000 keys. Search the whole class for a name before
        /// adding it, since a duplicate member would not compile.
        /// </summary>
        public string LBL0273 => Get("LBL0273");
        public string LBL0274 => Get("LBL0274");


        /// <summary>
        /// 0306 to 0309 and 0321 to 0349 are absent; the run resumes at 0310 and ends with 0350 and
        /// 0351.
        /// </summary>
        public string LBL0300 => Get("LBL0300");
        public string LBL0301 => Get("LBL0301");
        public string LBL0302 => Get("LBL0302");
        public string LBL0303 => Get("LBL0303");
        public string LBL0304 => Get("LBL0304");
        public string LBL0305 => Get("LBL0305");
        public string LBL0310 => Get("LBL0310");
        public string LBL0311 => Get("LBL0311");
        public string LBL0312 => Get("LBL0312");
        public string LBL0313 => Get("LBL0313");
        public string LBL0314 => Get("LBL0314");
        public string LBL0315 => Get("LBL0315");
        public string LBL0316 => Get("LBL0316");
        public string LBL0317 => Get("LBL0317");
        public string LBL0318 => Get("LBL0318");
        public string LBL0319 => Get("LBL0319");
        public string LBL0320 => Get("LBL0320");
        public string LBL0350 => Get("LBL0350");
        public string LBL0351 => Get("LBL0351");


        /// <summary>
        /// Eight keys, 0400 through 0407, with no gaps.
        /// </summary>
        public string LBL0400 => Get("LBL0400");
        public string LBL0401 => Get("LBL0401");
        public string LBL0402 => Get("LBL0402");
        public string LBL0403 => Get("LBL0403");
        public string LBL0404 => Get("LBL0404");
        public string LBL0405 => Get("LBL0405");
        public string LBL0406 => Get("LBL0406");
        public string LBL0407 => Get("LBL0407");


        /// <summary>
        /// 0515 to 0519, 0523 and 0535 are not declared in this run.
        /// </summary>
        public string LBL0500 => Get("LBL0500");
        public string LBL0501 => Get("LBL0501");
        public string LBL0502 => Get("LBL0502");
        public string LBL0503 => Get("LBL0503");
        public string LBL0504 => Get("LBL0504");
        public string LBL0505 => Get("LBL0505");
        public string LBL0506 => Get("LBL0506");
        public string LBL0507 => Get("LBL0507");
        public string LBL0508 => Get("LBL0508");
        public string LBL0509 => Get("LBL0509");
        public string LBL0510 => Get("LBL0510");
        public string LBL0511 => Get("LBL0511");
        public string LBL0512 => Get("LBL0512");
        public string LBL0513 => Get("LBL0513");
        public string LBL0514 => Get("LBL0514");
        public string LBL0520 => Get("LBL0520");
        public string LBL0521 => Get("LBL0521");
        public string LBL0522 => Get("LBL0522");
        public string LBL0524 => Get("LBL0524");
        public string LBL0525 => Get("LBL0525");
        public string LBL0526 => Get("LBL0526");
        public string LBL0527 => Get("LBL0527");
        public string LBL0528 => Get("LBL0528");
        public string LBL0529 => Get("LBL0529");
        public string LBL0530 => Get("LBL0530");
        public string LBL0531 => Get("LBL0531");
        public string LBL0532 => Get("LBL0532");
        public string LBL0533 => Get("LBL0533");
        public string LBL0534 => Get("LBL0534");
        public string LBL0536 => Get("LBL0536");
        public string LBL0537 => Get("LBL0537");
        public string LBL0538 => Get("LBL0538");
        public string LBL0539 => Get("LBL0539");
        public string LBL0540 => Get("LBL0540");


        /// <summary>
        /// This run skips 0607, 0610, 0616 and 0617.
        /// </summary>
        public string LBL0600 => Get("LBL0600");
        public string LBL0601 => Get("LBL0601");
        public string LBL0602 => Get("LBL0602");
        public string LBL0603 => Get("LBL0603");
        public string LBL0604 => Get("LBL0604");
        public string LBL0605 => Get("LBL0605");
        public string LBL0606 => Get("LBL0606");
        public string LBL0608 => Get("LBL0608");
        public string LBL0609 => Get("LBL0609");
        public string LBL0611 => Get("LBL0611");
        public string LBL0612 => Get("LBL0612");
        public string LBL0613 => Get("LBL0613");
        public string LBL0614 => Get("LBL0614");
        public string LBL0615 => Get("LBL0615");
        public string LBL0618 => Get("LBL0618");
        public string LBL0619 => Get("LBL0619");
        public string LBL0620 => Get("LBL0620");
        public string LBL0621 => Get("LBL0621");


        public string LBL0700 => Get("LBL0700");
        public string LBL0701 => Get("LBL0701");
        public string LBL0702 => Get("LBL0702");
        public string LBL0703 => Get("LBL0703");
        public string LBL0704 => Get("LBL0704");
        public string LBL0705 => Get("LBL0705");
        public string LBL0706 => Get("LBL0706");
        public string LBL0707 => Get("LBL0707");
        public string LBL0708 => Get("LBL0708");
        public string LBL0709 => Get("LBL0709");
        public string LBL0710 => Get("LBL0710");
        public string LBL0711 => Get("LBL0711");
        public string LBL0712 => Get("LBL0712");
        public string LBL0713 => Get("LBL0713");
        public string LBL0714 => Get("LBL0714");
        public string LBL0715 => Get("LBL0715");
        public string LBL0716 => Get("LBL0716");
        public string LBL0717 => Get("LBL0717");
        public string LBL0718 => Get("LBL0718");
        public string LBL0719 => Get("LBL0719");
        public string LBL0720 => Get("LBL0720");
        public string LBL0721 => Get("LBL0721");
        /// <summary>
        /// 0722 to 0729 and 0732 are absent; the run continues at 0730 and ends at 0740.
        /// </summary>
        public string LBL0730 => Get("LBL0730");
        public string LBL0731 => Get("LBL0731");
        public string LBL0733 => Get("LBL0733");
        public string LBL0734 => Get("LBL0734");
        public string LBL0735 => Get("LBL0735");
        public string LBL0736 => Get("LBL0736");
        public string LBL0737 => Get("LBL0737");
        public string LBL0738 => Get("LBL0738");
        public string LBL0739 => Get("LBL0739");
        public string LBL0740 => Get("LBL0740");
        /// <summary>
        /// The 0900 keys sit at the end of the 0700 run, ahead of the 0800 run that follows.
        /// Placement has no effect, since each is looked up by its own literal. 0903 and 0904 are
        /// not declared.
        /// </summary>
        public string LBL0900 => Get("LBL0900");
        public string LBL0901 => Get("LBL0901");
        public string LBL0902 => Get("LBL0902");
        public string LBL0905 => Get("LBL0905");


        /// <summary>
        /// 0806 and 0807 are skipped; 0808 through 0842 follow without gaps.
        /// </summary>
        public string LBL0800 => Get("LBL0800");
        public string LBL0801 => Get("LBL0801");
        public string LBL0802 => Get("LBL0802");
        public string LBL0803 => Get("LBL0803");
        public string LBL0804 => Get("LBL0804");
        public string LBL0805 => Get("LBL0805");
        public string LBL0808 => Get("LBL0808");
        public string LBL0809 => Get("LBL0809");
        public string LBL0810 => Get("LBL0810");
        public string LBL0811 => Get("LBL0811");
        public string LBL0812 => Get("LBL0812");
        public string LBL0813 => Get("LBL0813");
        public string LBL0814 => Get("LBL0814");
        public string LBL0815 => Get("LBL0815");
        public string LBL0816 => Get("LBL0816");
        public string LBL0817 => Get("LBL0817");
        public string LBL0818 => Get("LBL0818");
        public string LBL0819 => Get("LBL0819");
        public string LBL0820 => Get("LBL0820");
        public string LBL0821 => Get("LBL0821");
        public string LBL0822 => Get("LBL0822");
        public string LBL0823 => Get("LBL0823");
        public string LBL0824 => Get("LBL0824");
        public string LBL0825 => Get("LBL0825");
        public string LBL0826 => Get("LBL0826");
        public string LBL0827 => Get("LBL0827");
        public string LBL0828 => Get("LBL0828");
        public string LBL0829 => Get("LBL0829");
        public string LBL0830 => Get("LBL0830");
        public string LBL0831 => Get("LBL0831");
        public string LBL0832 => Get("LBL0832");
        public string LBL0833 => Get("LBL0833");
        public string LBL0834 => Get("LBL0834");
        public string LBL0835 => Get("LBL0835");
        public string LBL0836 => Get("LBL0836");
        public string LBL0837 => Get("LBL0837");
        public string LBL0838 => Get("LBL0838");
        public string LBL0839 => Get("LBL0839");
        public string LBL0840 => Get("LBL0840");
        public string LBL0841 => Get("LBL0841");
        public string LBL0842 => Get("LBL0842");


        public string LBL1000 => Get("LBL1000");
        public string LBL1001 => Get("LBL1001");
        public string LBL1002 => Get("LBL1002");
        public string LBL1003 => Get("LBL1003");
        public string LBL1004 => Get("LBL1004");
        public string LBL1005 => Get("LBL1005");
        public string LBL1006 => Get("LBL1006");
        public string LBL1007 => Get("LBL1007");
        /// <summary>
        /// LBL1016 appears between 1007 and 1008. 1017 to 1019 are not declared, and the run
        /// resumes at 1020.
        /// </summary>
        public string LBL1016 => Get("LBL1016");
        public string LBL1008 => Get("LBL1008");
        public string LBL1009 => Get("LBL1009");
        public string LBL1010 => Get("LBL1010");
        public string LBL1011 => Get("LBL1011");
        public string LBL1012 => Get("LBL1012");
        public string LBL1013 => Get("LBL1013");
        public string LBL1014 => Get("LBL1014");
        public string LBL1015 => Get("LBL1015");
        public string LBL1020 => Get("LBL1020");
        public string LBL1021 => Get("LBL1021");
        public string LBL1022 => Get("LBL1022");
        public string LBL1023 => Get("LBL1023");
        public string LBL1024 => Get("LBL1024");
        public string LBL1025 => Get("LBL1025");
        public string LBL1026 => Get("LBL1026");
        public string LBL1027 => Get("LBL1027");
        public string LBL1028 => Get("LBL1028");
        public string LBL1029 => Get("LBL1029");
        public string LBL1030 => Get("LBL1030");
        public string LBL1031 => Get("LBL1031");


        /// <summary>
        /// Members from other runs are declared in among the 9000 run further down; reading a
        /// property behaves the same wherever it is declared in the class.
        /// </summary>
        public string LBL9000 => Get("LBL9000");
        public string LBL9001 => Get("LBL9001");
        public string LBL9002 => Get("LBL9002");
        public string LBL9003 => Get("LBL9003");
        public string LBL9004 => Get("LBL9004");
        public string LBL9005 => Get("LBL9005");
        public string LBL9006 => Get("LBL9006");
        public string LBL9007 => Get("LBL9007");
        public string LBL9008 => Get("LBL9008");
        public string LBL9009 => Get("LBL9009");
        public string LBL9010 => Get("LBL9010");
        public string LBL9011 => Get("LBL9011");
        public string LBL9012 => Get("LBL9012");
        public string LBL9013 => Get("LBL9013");
        public string LBL9014 => Get("LBL9014");
        public string LBL9015 => Get("LBL9015");
        public string LBL9016 => Get("LBL9016");
        public string LBL9017 => Get("LBL9017");
        public string LBL9018 => Get("LBL9018");
        public string LBL9019 => Get("LBL9019");
        public string LBL9020 => Get("LBL9020");
        public string LBL9021 => Get("LBL9021");
        public string LBL9022 => Get("LBL9022");
        public string LBL9023 => Get("LBL9023");
        public string LBL9024 => Get("LBL9024");
        public string LBL9025 => Get("LBL9025");
        public string LBL9026 => Get("LBL9026");
        public string LBL9027 => Get("LBL9027");
        public string LBL9028 => Get("LBL9028");
        public string LBL9029 => Get("LBL9029");
        public string LBL9030 => Get("LBL9030");
        public string LBL9031 => Get("LBL9031");
        public string LBL9032 => Get("LBL9032");
        public string LBL9033 => Get("LBL9033");
        public string LBL9034 => Get("LBL9034");
        public string LBL9035 => Get("LBL9035");
        public string LBL9036 => Get("LBL9036");
        public string LBL9037 => Get("LBL9037");
        public string LBL9038 => Get("LBL9038");
        public string LBL9039 => Get("LBL9039");
        public string LBL9040 => Get("LBL9040");
        public string LBL9041 => Get("LBL9041");
        /// <summary>
        /// LBL9049 is declared ahead of 9042 to 9048.
        /// </summary>
        public string LBL9049 => Get("LBL9049");
        public string LBL9042 => Get("LBL9042");
        public string LBL9043 => Get("LBL9043");
        public string LBL9044 => Get("LBL9044");
        public string LBL9045 => Get("LBL9045");
        public string LBL9046 => Get("LBL9046");
        public string LBL9047 => Get("LBL9047");
        public string LBL9048 => Get("LBL9048");
        /// <summary>
        /// These 0265 to 0272 keys continue the 0200 run declared above, which otherwise ends with
        /// 0264, 0273 and 0274.
        /// </summary>
        public string LBL0265 => Get("LBL0265");
        public string LBL0266 => Get("LBL0266");
        public string LBL0267 => Get("LBL0267");
        public string LBL0268 => Get("LBL0268");
        public string LBL0269 => Get("LBL0269");
        public string LBL0270 => Get("LBL0270");
        public string LBL0271 => Get("LBL0271");
        public string LBL0272 => Get("LBL0272");
        public string LBL9050 => Get("LBL9050");
        public string LBL9051 => Get("LBL9051");
        public string LBL9052 => Get("LBL9052");
        public string LBL9053 => Get("LBL9053");
        public string LBL9054 => Get("LBL9054");
        public string LBL9055 => Get("LBL9055");
        public string LBL9056 => Get("LBL9056");
        public string LBL9057 => Get("LBL9057");
        public string LBL9058 => Get("LBL9058");
        public string LBL9059 => Get("LBL9059");
        public string LBL9060 => Get("LBL9060");
        public string LBL9061 => Get("LBL9061");
        public string LBL9062 => Get("LBL9062");
        public string LBL9063 => Get("LBL9063");
        public string LBL9064 => Get("LBL9064");
        public string LBL9065 => Get("LBL9065");
        public string LBL9066 => Get("LBL9066");
        public string LBL9067 => Get("LBL9067");
        public string LBL9068 => Get("LBL9068");
        public string LBL9069 => Get("LBL9069");
        public string LBL9070 => Get("LBL9070");
        public string LBL9071 => Get("LBL9071");
        public string LBL9072 => Get("LBL9072");
        public string LBL9073 => Get("LBL9073");
        public string LBL9074 => Get("LBL9074");
        public string LBL9075 => Get("LBL9075");
        public string LBL9076 => Get("LBL9076");
        /// <summary>
        /// LBL9080 and LBL9081 are declared before 9077 to 9079; the 9000 keys run from 9000 to
        /// 9081 without gaps.
        /// </summary>
        public string LBL9080 => Get("LBL9080");
        public string LBL9081 => Get("LBL9081");
        public string LBL9077 => Get("LBL9077");
        public string LBL9078 => Get("LBL9078");
        public string LBL9079 => Get("LBL9079");
        /// <summary>
        /// 0275 to 0284 are the last captions. With them, the 0200 keys cover 0200 to 0284 apart
        /// from 0235 and 0238.
        /// </summary>
        public string LBL0275 => Get("LBL0275");
        public string LBL0276 => Get("LBL0276");
        public string LBL0277 => Get("LBL0277");
        public string LBL0278 => Get("LBL0278");
        public string LBL0279 => Get("LBL0279");
        public string LBL0280 => Get("LBL0280");
        public string LBL0281 => Get("LBL0281");
        public string LBL0282 => Get("LBL0282");
        public string LBL0283 => Get("LBL0283");
        public string LBL0284 => Get("LBL0284");


        /// <summary>
        /// Raises PropertyChanged once, with string.Empty as the property name. Binding listeners
        /// such as WPF's treat that name as all properties changed, so every caption bound to this
        /// instance re-runs its getter and picks up the lookup's current result. The
        /// null-conditional invoke makes the call a no-op when nothing has subscribed. Handlers run
        /// synchronously on the calling thread before this method returns, so call it on the thread
        /// the subscribers expect and after the change that affects the lookup.
        /// </summary>
        public void InvalidateAll()
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));

        /// <summary>
        /// Field-like event backing INotifyPropertyChanged; InvalidateAll is the only code here
        /// that raises it. Because Default is held by a static property for the life of the
        /// process, any handler subscribed to it stays reachable until it is removed.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
