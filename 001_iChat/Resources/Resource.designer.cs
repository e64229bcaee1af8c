// Plays the part of Android's R: resource ids for the files under Resources.
namespace iChat
{
    public partial class Resource
    {
        public partial class Animation
        {
            public const int inf_rotate_ccw = 0x7f010000;
        }

        public partial class Color
        {
            public const int chat_color0 = 0x7f060000;
            public const int chat_color1 = 0x7f060001;
            public const int chat_color2 = 0x7f060002;
            public const int chat_color3 = 0x7f060003;
            public const int chat_color4 = 0x7f060004;
            public const int chat_color5 = 0x7f060005;
            public const int chat_color6 = 0x7f060006;
            public const int chat_color7 = 0x7f060007;
            public const int chat_text_color = 0x7f060008;
            public const int colorPrimary = 0x7f060009;
            public const int materialBlue100 = 0x7f06000a;
            public const int materialRedA200 = 0x7f06000b;
            public const int online_text_color = 0x7f06000c;
            public const int tab_third = 0x7f06000d;
            public const int textColorPrimary = 0x7f06000e;
            public const int textColorSecondary = 0x7f06000f;
        }

        public partial class Dimension
        {
            public const int activity_horizontal_margin = 0x7f070000;
            public const int basic_lock_margin = 0x7f070001;
            public const int basic_margin = 0x7f070002;
            public const int digit_button_size = 0x7f070003;
            public const int message_bottom_margin = 0x7f070004;
        }

        public partial class Drawable
        {
            public const int bubble_in = 0x7f080000;
            public const int bubble_out = 0x7f080001;
            public const int call = 0x7f080002;
            public const int callSelector = 0x7f080003;
            public const int cancel_24dp = 0x7f080004;
            public const int chat_delivered = 0x7f080005;
            public const int chat_error = 0x7f080006;
            public const int chat_in_middle = 0x7f080007;
            public const int chat_in_prelast = 0x7f080008;
            public const int chat_out_middle = 0x7f080009;
            public const int chat_out_prelast = 0x7f08000a;
            public const int chat_received = 0x7f08000b;
            public const int chat_sended = 0x7f08000c;
            public const int chat_sending = 0x7f08000d;
            public const int chatSelector = 0x7f08000e;
            public const int circle_shape = 0x7f08000f;
            public const int circle_shape_color = 0x7f080010;
            public const int circle_shape_error = 0x7f080011;
            public const int file_24dp = 0x7f080012;
            public const int group_chat = 0x7f080013;
            public const int ic_action_phone = 0x7f080014;
            public const int ic_action_volume_up = 0x7f080015;
            public const int ic_add_call = 0x7f080016;
            public const int ic_add_contact = 0x7f080017;
            public const int ic_baseline_call_made_18px = 0x7f080018;
            public const int ic_baseline_call_missed_18px = 0x7f080019;
            public const int ic_baseline_call_received_18px = 0x7f08001a;
            public const int ic_contact_icon_24dp = 0x7f08001b;
            public const int ic_contact_icon_green_36dp = 0x7f08001c;
            public const int ic_launcher = 0x7f08001d;
            public const int ic_menu_call = 0x7f08001e;
            public const int ic_new_chat = 0x7f0800af;
            public const int ic_notif = 0x7f08001f;
            public const int load_24dp = 0x7f080020;
            public const int mic = 0x7f080021;
            public const int mic_muted = 0x7f080022;
            public const int notification_icon = 0x7f080023;
            public const int notification_icon_call = 0x7f080024;
            public const int round_white = 0x7f080025;
            public const int update = 0x7f080026;
            public const int upload_24dp = 0x7f080027;
            public const int user = 0x7f080028;
            public const int ZX8FU = 0x7f080029;
            public const int ZXOz7 = 0x7f08002a;
            public const int ZYI6D = 0x7f08002b;
            public const int ZYJto = 0x7f08002c;
        }

        public partial class Id
        {
            public const int abc_list_recycler_view = 0x7f090000;
            public const int action_copy = 0x7f090001;
            public const int action_delete = 0x7f090002;
            public const int action_forward = 0x7f090160;
            public const int action_rename = 0x7f090161;
            public const int action_reply = 0x7f090162;
            public const int action_search = 0x7f090003;
            public const int action_settings = 0x7f09006a;
            public const int btAccept = 0x7f090004;
            public const int btAdd = 0x7f090005;
            public const int btAttach = 0x7f090163;
            public const int btCancelReply = 0x7f090164;
            public const int btClear = 0x7f090006;
            public const int btConfirm = 0x7f090007;
            public const int btDecline = 0x7f090008;
            public const int btDialNumber = 0x7f090009;
            public const int btFind = 0x7f0900d0;
            public const int btDynamic = 0x7f09000a;
            public const int btEndCall = 0x7f09000b;
            public const int btEndCall2 = 0x7f09000c;
            public const int btMic = 0x7f09000d;
            public const int btNumpad = 0x7f09000e;
            public const int btRegister = 0x7f09000f;
            public const int btSend = 0x7f090010;
            public const int btSignIn = 0x7f090011;
            public const int buttonGrid = 0x7f090012;
            public const int chatIndicatorBind = 0x7f090013;
            public const int container = 0x7f090014;
            public const int cv_call = 0x7f090015;
            public const int cvNextKeygen = 0x7f090016;
            public const int description = 0x7f090017;
            public const int digit = 0x7f090018;
            public const int etCode = 0x7f090019;
            public const int etEmail = 0x7f09001a;
            public const int etIChatId = 0x7f09001b;
            public const int etGroup = 0x7f0900d1;
            public const int etMessage = 0x7f09001c;
            public const int etName = 0x7f09001d;
            public const int etPassword = 0x7f09001e;
            public const int etSearch = 0x7f09001f;
            public const int fab = 0x7f090020;
            public const int fingerprint_cancel = 0x7f090021;
            public const int fingerprint_manual = 0x7f090022;
            public const int flMessageContainer = 0x7f090023;
            public const int header = 0x7f090024;
            public const int ic_message_forward = 0x7f090025;
            public const int imageView1 = 0x7f090026;
            public const int iv_call_list_status = 0x7f090027;
            public const int iv_chat_list_img = 0x7f090028;
            public const int ivAvatar = 0x7f090029;
            public const int ivChatInfo = 0x7f09002a;
            public const int ivLoadIcon = 0x7f09002b;
            public const int ivMessageQuoteImage = 0x7f09002c;
            public const int ivMessageStatus = 0x7f09002d;
            public const int ivOnlineStatus = 0x7f09002e;
            public const int ivPhoto = 0x7f09002f;
            public const int ivSenderIcon = 0x7f090030;
            public const int letters = 0x7f090031;
            public const int llConfirm = 0x7f090032;
            public const int llKeygenInfo = 0x7f090033;
            public const int llKeygenSuccess = 0x7f090034;
            public const int llMessageInfoContainer = 0x7f090035;
            public const int llFound = 0x7f0900d2;
            public const int llRegister = 0x7f090036;
            public const int llRootView = 0x7f090037;
            public const int llReply = 0x7f090165;
            public const int llSystemMessage = 0x7f090038;
            public const int lock_container = 0x7f090039;
            public const int main_grid = 0x7f09003a;
            public const int nam = 0x7f09003b;
            public const int nameTextView = 0x7f09003c;
            public const int numpad_layout = 0x7f09003d;
            public const int numpad_letters = 0x7f09003e;
            public const int numpad_letters_heading = 0x7f09003f;
            public const int numpad_number = 0x7f090040;
            public const int numpadSpace = 0x7f090041;
            public const int numString = 0x7f090042;
            public const int pbLoad = 0x7f090043;
            public const int pbProgress = 0x7f090044;
            public const int QuoteContainer = 0x7f090045;
            public const int rlGeneratorRootView = 0x7f090046;
            public const int rlTouchArea = 0x7f090047;
            public const int rvMessages = 0x7f090048;
            public const int rvResults = 0x7f090049;
            public const int status = 0x7f09004a;
            public const int switcher = 0x7f09004b;
            public const int tabLayout = 0x7f09004c;
            public const int textDate = 0x7f09004d;
            public const int textMessageCount = 0x7f09004e;
            public const int textName = 0x7f09004f;
            public const int textStatus = 0x7f090050;
            public const int toolbar = 0x7f090051;
            public const int tv_call_list_name = 0x7f090052;
            public const int tv_call_list_status = 0x7f090053;
            public const int tv_en = 0x7f090054;
            public const int tv_number = 0x7f090055;
            public const int tv_ru = 0x7f090056;
            public const int tvError = 0x7f090057;
            public const int tvFileName = 0x7f090058;
            public const int tvFileSize = 0x7f090059;
            public const int tvFoundName = 0x7f0900d3;
            public const int tvInput = 0x7f09005a;
            public const int tvInputNumber = 0x7f09005b;
            public const int tvKeygenError = 0x7f09005c;
            public const int tvKeygenKey = 0x7f09005d;
            public const int tvKeygenProgress = 0x7f09005e;
            public const int tvMessage = 0x7f09005f;
            public const int tvMessageQuoteMsg = 0x7f090060;
            public const int tvMessageQuoteSender = 0x7f090061;
            public const int tvMessageTime = 0x7f090062;
            public const int tvName = 0x7f090063;
            public const int tvSenderName = 0x7f090064;
            public const int tvSubtitle = 0x7f090065;
            public const int tvSystemMessage = 0x7f090066;
            public const int tvReplyText = 0x7f090166;
            public const int tvTime = 0x7f090067;
            public const int tvTitle = 0x7f090068;
            public const int viewPager = 0x7f090069;
        }

        public partial class Layout
        {
            public const int abc_list = 0x7f0b0000;
            public const int activity_add_contact = 0x7f0b0001;
            public const int activity_auth = 0x7f0b0002;
            public const int activity_chat = 0x7f0b0003;
            public const int activity_generator = 0x7f0b0004;
            public const int activity_incoming_call = 0x7f0b0005;
            public const int activity_input_number = 0x7f0b0006;
            public const int activity_main = 0x7f0b0007;
            public const int activity_pin = 0x7f0b0008;
            public const int activity_register = 0x7f0b0009;
            public const int activity_search = 0x7f0b000a;
            public const int contact_big = 0x7f0b000b;
            public const int contact_group = 0x7f0b000c;
            public const int digit_layout = 0x7f0b000d;
            public const int fingerprint_dialog = 0x7f0b000e;
            public const int fragment_call_list_cell = 0x7f0b000f;
            public const int item_settings_act = 0x7f0b0010;
            public const int item_settings_switch = 0x7f0b0011;
            public const int layout_number = 0x7f0b0012;
            public const int Message_1_Track = 0x7f0b0013;
            public const int Message_2_Track = 0x7f0b0014;
            public const int Message_2_Track_Image = 0x7f0b0015;
            public const int Message_2_Track_missed_call = 0x7f0b0016;
            public const int Message_Partition_Track = 0x7f0b0017;
            public const int numpad_button = 0x7f0b0018;
            public const int reset_lock_button = 0x7f0b0019;
            public const int return_button = 0x7f0b001a;
            public const int screen_call = 0x7f0b001b;
        }

        public partial class Menu
        {
            public const int call_cab_menu = 0x7f0c0000;
            public const int chat_cab_menu = 0x7f0c0001;
            public const int chat_menu = 0x7f0c0010;
            public const int main_menu = 0x7f0c0002;
        }

        public partial class Raw
        {
            public const int connecting = 0x7f0e0000;
        }

        public partial class String
        {
            public const int app_name = 0x7f0f0000;
            public const int missed_call_at = 0x7f0f0001;
            public const int server_host = 0x7f0f0002;
            public const int server_port = 0x7f0f0003;
        }

        public partial class Style
        {
            public const int AlertDialogStyle = 0x7f100000;
            public const int AlertDialogTheme = 0x7f100001;
            public const int MainTheme_Call = 0x7f100002;
            public const int MainTheme_Default = 0x7f100003;
        }
    }
}
