namespace EndpointPilot;

public partial class Form1 : Form
{
}
