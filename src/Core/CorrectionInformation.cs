/*
 * Holds the edit record of one image: a rating, a text overlay with its format string, and a list
 * of actions with an index into it. LastAct reads that list through the index, while IsEmpty and
 * IsEdited test different subsets of the fields. ActFormat is a value type of five strings whose
 * equality and hash cover all five fields.
 */
using System;
using System.Collections.Generic;
using IN = System.Runtime.InteropServices;

namespace Zalvovex.Core
{
	[Serializable]
	public class CI
	{
        // CorrectionInformation (全寫法) 太長了改用簡寫法

        /// <summary>影像編輯的歷程版本號 (會儲存於檔案中判別 CorrectionInformation 的編輯版本) 
        /// </summary>
        private readonly byte _VE = 1;
        /// <summary>
        /// Has no setter, so the value is the one held in _VE, which is set to 1 when an instance
        /// is constructed.
        /// </summary>
        public byte VE
        {
            get { return _VE; }
        }
        /// <summary>記錄評分：0 為無，負值為剔除，1 到 3 為星等</summary>
        public short RA { get; set; }
        /// <summary>記錄基礎影像上的文字</summary>
        public string TN { get; set; }
        /// <summary>紀錄基礎影像增加文字的格式證明其正確性 如：Arial,Black51,Center,50%,0,0.2,0.2,#346EF4,0pt,#FFFFFF,0.0,0.0</summary>
        public string TA { get; set; }

        /// <summary>
        /// Has no setter; SetActList is the only shown way to assign or replace the list.
        /// </summary>
        private IList<IAct> _LA;
        /// <summary>記錄編輯過程</summary>
        public IList<IAct> LA
        {
            get { return _LA; }
        }

        public void SetActList(IList<IAct> val)
        {
            _LA = val;
        }

        /// <summary>記錄列表中的動作位置(-1=不做任何動作)</summary>
        public int AI { get; set; }

        /// <summary>
        /// Returns the action at index AI when a list is present. An AI of -1 or any other negative
        /// value gives null. AI is not compared with LA.Count here.
        /// </summary>
        public IAct LastAct
        {
            get
            {
                if (LA != null && AI >= 0)
                    return LA[AI];
                else
                    return null;
            }
        }

        public CI()
        {
        }

        public bool IsEmpty
        {
            // AI is not part of this test, so a record with no list but a non-zero AI still counts
            // as empty.
            get { return LA == null && RA == 0 && TA == null && TN == null; }
        }

        /// <summary>正規影像判別為 True</summary>
        public bool IsEdited
        {
            // Only the action list or the overlay text counts as an edit. A rating or a TA without
            // TN does not.
            get { return LA != null || TN != null; }
        }
	}

    /// <summary>使用 TN, TA 時，需使用此結構判別文字與文字所需圖片的正確性。</summary>
    public struct ActFormat
    {
        private string _Field;
        public string Field
        {
            get { return _Field; }
        }

        private string _PanelName;
        public string PanelName
        {
            get { return _PanelName; }
        }

        private string _ActName;
        public string ActName
        {
            get { return _ActName; }
        }

        private string _IconName;
        public string IconName
        {
            get { return _IconName; }
        }

        private string _Format;
        public string Format
        {
            get { return _Format; }
        }

        public ActFormat(string field, string panelName, string actName, string iconName, string format)
        {
            _Field = field;
            _PanelName = panelName;
            _ActName = actName;
            _IconName = iconName;
            _Format = format;
        }

        public override int GetHashCode()
        {
            // A null field gets its own constant from 1 to 5, so nulls in different fields change
            // the hash differently. The chain of multiplications by 33 wraps on overflow in the
            // default unchecked context.
            int f = _Field == null ? 1 : _Field.GetHashCode();
            int p = _PanelName == null ? 2 : _PanelName.GetHashCode();
            int a = _ActName == null ? 3 : _ActName.GetHashCode();
            int i = _IconName == null ? 4 : _IconName.GetHashCode();
            int r = _Format == null ? 5 : _Format.GetHashCode();
            return (((((f * 33) + p) * 33) + a) * 33 + i) * 33 + r;
        }

        public override bool Equals(object obj)
        {
            if (obj is ActFormat)
            {
                ActFormat temp = (ActFormat)obj;
                // Uses ordinal string comparison on all five fields, and two null fields compare
                // equal, which matches the null handling in GetHashCode.
                return string.Equals(temp.Field, Field) && string.Equals(temp.PanelName, PanelName) && string.Equals(temp.ActName, ActName) && string.Equals(temp.IconName, IconName) && string.Equals(temp.Format, Format);
            }
            else
            {
                return false;
            }
        }

        public static bool operator ==(ActFormat a, ActFormat b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(ActFormat a, ActFormat b)
        {
            return !a.Equals(b);
        }
    }
}
